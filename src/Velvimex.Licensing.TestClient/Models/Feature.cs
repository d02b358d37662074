/*
 * Feature hierarchy for the license JSON. Each subtype carries one typed value, and the
 * featureType property, written as the enum's integer, tells the deserializer which subtype to
 * build.
 */
using System.Text.Json.Serialization;

namespace Velvimex.Licensing.TestClient.Models;

/// <summary>
/// Discriminators come from FeatureType casts, so DateTimeFeature is written as featureType 5.
/// Reordering that enum would break files that already exist.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "featureType")]
[JsonDerivedType(typeof(VersionFeature), (int)FeatureType.Version)]
[JsonDerivedType(typeof(IntegerFeature), (int)FeatureType.Integer)]
[JsonDerivedType(typeof(FloatFeature), (int)FeatureType.Float)]
[JsonDerivedType(typeof(StringFeature), (int)FeatureType.String)]
[JsonDerivedType(typeof(DateTimeFeature), (int)FeatureType.DateTime)]
internal class Feature
{
    public required string Name { get; init; }
}

internal class VersionFeature : Feature
{
    public required string Version { get; init; }
}

internal class IntegerFeature : Feature
{
    public int IntegerValue { get; init; }
}

internal class FloatFeature : Feature
{
    public double DoubleValue { get; init; }
}

internal class StringFeature : Feature
{
    public required string StringValue { get; init; }
}

internal class DateTimeFeature : Feature
{
    public DateTime DateTimeValue { get; init; }
}
