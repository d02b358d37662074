using Velvimex.Licensing.Api.Models.Entities.FeatureEntity;

namespace Velvimex.Licensing.Api.Data.StoredProcedureResults;

/// <summary>
/// One row of the GetComponents procedure: a component, and one of its features or none.
/// </summary>
public class GetComponentsResult
{
    public int Id { get; set; }
    public int? ParentId { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public bool IsLicense { get; set; }
    public int? FeatureId { get; set; }
    public string FeatureName { get; set; }
    public FeatureType? FeatureType { get; set; }
    public string FeatureVersion { get; set; }
    public int? FeatureIntegerValue { get; set; }
    public double? FeatureDoubleValue { get; set; }
    public string FeatureStringValue { get; set; }
    public DateTime? FeatureDateTimeValue { get; set; }
}
