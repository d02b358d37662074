/*
 * Defines one feature value record with optional slots for every kind of value, and derived
 * records that each fill one slot through the base constructor. The JsonDerivedType list lets the
 * registered subtypes keep their runtime type when they are serialized as FeatureValue.
 */
using System.Text.Json.Serialization;
using Velvimex.Licensing.Api.Models.Entities;

namespace Velvimex.Licensing.Api.Models.Dto;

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

/// <summary>
/// Fixes the type to Link and passes StringValue as the third positional argument, so it lands in
/// the base StringValue.
/// </summary>
public record LinkFeatureValue(string Name, string StringValue)
    : FeatureValue(Name, FeatureEntity.FeatureType.Link, StringValue);

public record FloatFeatureValue(string Name, FeatureEntity.FeatureType FeatureType, double DoubleValue)
    : FeatureValue(Name, FeatureType, DoubleValue: DoubleValue);

/// <summary>
/// IntValue becomes a separate property of its own, in addition to the inherited IntegerValue,
/// which receives the same number.
/// </summary>
public record IntFeatureValue(string Name, FeatureEntity.FeatureType FeatureType, int IntValue)
    : FeatureValue(Name, FeatureType, IntegerValue: IntValue);

public record StringFeatureValue(
    string Name,
    FeatureEntity.FeatureType FeatureType,
    string StringValue)
    : FeatureValue(Name, FeatureType, StringValue, default, default, default, default);

public record VersionFeatureValue(
    string Name,
    FeatureEntity.FeatureType FeatureType,
    string Version)
    : FeatureValue(Name, FeatureType, default, default, default, default, Version);
