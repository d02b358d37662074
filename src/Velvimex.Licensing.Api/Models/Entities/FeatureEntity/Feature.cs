/*
 * Lists the feature kinds and gives each value kind a subclass, which adds one value property to
 * the shared name, kind and owning component id.
 */
namespace Velvimex.Licensing.Api.Models.Entities.FeatureEntity;

public enum FeatureType
{
    Feature,
    Version,
    Integer,
    Float,
    String,
    DateTime,
    /// <summary>
    /// Link has no subclass and no discriminator value in ApiDbContext.
    /// </summary>
    Link
}

/// <summary>
/// Features share one table; Type tells the subtypes apart.
/// </summary>
public class Feature : BaseEntity
{
    public string Name { get; set; }
    public FeatureType Type { get; set; }
    public int ComponentId { get; set; }
}

public class VersionFeature : Feature
{
    public string Version { get; set; }
}

public class IntegerFeature : Feature
{
    public int IntegerValue { get; set; }
}

public class FloatFeature : Feature
{
    public double DoubleValue { get; set; }
}

public class StringFeature : Feature
{
    public string StringValue { get; set; }
}

public class DateTimeFeature : Feature
{
    public DateTime DateTimeValue { get; set; }
}
