/*
 * Turns a component query row into a feature output record whose concrete subtype depends on the
 * row's feature type. The JsonDerivedType registrations make a subtype instance held as
 * FeatureOutput serialize with its extra value property. Null columns are replaced with defaults,
 * and the row's own Id is kept in ComponentId, which is left out of the JSON.
 */
using System.Text.Json.Serialization;
using Velvimex.Licensing.Api.Data.StoredProcedureResults;
using Velvimex.Licensing.Api.Models.Entities;

namespace Velvimex.Licensing.Api.Models.Dto;

[JsonDerivedType(typeof(VersionFeatureOutput))]
[JsonDerivedType(typeof(IntegerFeatureOutput))]
[JsonDerivedType(typeof(FloatFeatureOutput))]
[JsonDerivedType(typeof(StringFeatureOutput))]
[JsonDerivedType(typeof(DateTimeFeatureOutput))]
public record FeatureOutput(int Id, string Name, FeatureEntity.FeatureType FeatureType)
{
    /// <summary>
    /// Excluded from serialization; it holds the row's Id for use in code, not in the response.
    /// </summary>
    [JsonIgnore]
    public int? ComponentId { get; set; }

    public static explicit operator FeatureOutput(GetComponentsResult result)
    {
        // A row with no feature type, or with a type not handled below such as Link, falls through
        // to a plain FeatureOutput whose FeatureType is the enum's default value.
        if (result.FeatureType.HasValue)
        {
            switch (result.FeatureType.Value)
            {
                case FeatureEntity.FeatureType.Version:
                    return new VersionFeatureOutput(result.FeatureId.GetValueOrDefault(), result.FeatureName ?? string.Empty,
                            result.FeatureType.GetValueOrDefault(), result.FeatureVersion ?? "1.0.0.0")
                        { ComponentId = result.Id };

                case FeatureEntity.FeatureType.Integer:
                    return new IntegerFeatureOutput(result.FeatureId.GetValueOrDefault(), result.FeatureName ?? string.Empty,
                            result.FeatureType.GetValueOrDefault(), result.FeatureIntegerValue.GetValueOrDefault())
                        { ComponentId = result.Id };

                case FeatureEntity.FeatureType.Float:
                    return new FloatFeatureOutput(result.FeatureId.GetValueOrDefault(), result.FeatureName ?? string.Empty,
                            result.FeatureType.GetValueOrDefault(), result.FeatureDoubleValue.GetValueOrDefault())
                        { ComponentId = result.Id };

                case FeatureEntity.FeatureType.String:
                    // The string value is passed through unchanged, so it may be null.
                    return new StringFeatureOutput(result.FeatureId.GetValueOrDefault(), result.FeatureName ?? string.Empty,
                            result.FeatureType.GetValueOrDefault(), result.FeatureStringValue)
                        { ComponentId = result.Id };

                case FeatureEntity.FeatureType.DateTime:
                    // A missing date becomes default(DateTime), which is DateTime.MinValue.
                    return new DateTimeFeatureOutput(result.FeatureId.GetValueOrDefault(), result.FeatureName ?? string.Empty,
                            result.FeatureType.GetValueOrDefault(), result.FeatureDateTimeValue ?? default)
                        { ComponentId = result.Id };
            }
        }

        return new FeatureOutput(result.FeatureId.GetValueOrDefault(), result.FeatureName ?? string.Empty,
                result.FeatureType.GetValueOrDefault())
            { ComponentId = result.Id };
    }
}
