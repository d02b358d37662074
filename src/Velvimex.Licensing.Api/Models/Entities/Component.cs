using Velvimex.Licensing.Api.Models.Entities.FeatureEntity;

namespace Velvimex.Licensing.Api.Models.Entities;

/// <summary>
/// A product or one of its modules; a module points at its parent through ComponentId.
/// </summary>
public class Component : BaseEntity
{
    public string Name { get; set; }
    public string Description { get; set; }
    public bool IsLicense { get; set; }
    public int? ComponentId { get; set; }
    public IList<Component> Components { get; set; } = new List<Component>();
    public IList<Feature> Features { get; set; } = new List<Feature>();
}
