namespace Velvimex.Licensing.Api.Models.Dto
{
    using Entities;

    /// <summary>
    /// Represents a version feature output data transfer object.
    /// </summary>
    /// <param name="Id">The id.</param>
    /// <param name="Name">The name.</param>
    /// <param name="FeatureType">The feature type.</param>
    /// <param name="Version">The version.</param>
    public record VersionFeatureOutput(int Id, string Name, FeatureEntity.FeatureType FeatureType, string Version) : FeatureOutput(Id, Name, FeatureType);
}
