using Velvimex.Licensing.Api.Models.Entities;

namespace Velvimex.Licensing.Api.Models.Dto;

/// <summary>
/// Fills only the string slot of FeatureValue; the other four slots get default, which is null or
/// zero by their types.
/// </summary>
public record StringFeatureValue(
    string Name,
    FeatureEntity.FeatureType FeatureType,
    string StringValue)
    : FeatureValue(Name, FeatureType, StringValue, default, default, default, default);

/// <summary>
/// Passes Version as the last FeatureValue argument and defaults the four slots before it.
/// </summary>
public record VersionFeatureValue(
    string Name,
    FeatureEntity.FeatureType FeatureType,
    string Version)
    : FeatureValue(Name, FeatureType, default, default, default, default, Version);
