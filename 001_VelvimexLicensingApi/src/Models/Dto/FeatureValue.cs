using System.Text.Json.Serialization;
using Velvimex.Licensing.Api.Models.Entities;

namespace Velvimex.Licensing.Api.Models.Dto;

/// <summary>
/// One shape for all types. Fields the type doesn't use keep null, 0 or default.
/// </summary>
[JsonDerivedType(typeof(VersionFeatureValue))]
[JsonDerivedType(typeof(IntegerFeatureValue))]
[JsonDerivedType(typeof(FloatFeatureValue))]
[JsonDerivedType(typeof(StringFeatureValue))]
[JsonDerivedType(typeof(DateTimeFeatureValue))]
public record FeatureValue(
    string Name,
    FeatureEntity.FeatureType FeatureType,
    string StringValue = null,
    double DoubleValue = 0,
    int IntegerValue = 0,
    DateTime DateTimeValue = default,
    string Version = null);
