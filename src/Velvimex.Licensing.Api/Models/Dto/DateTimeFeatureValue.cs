/*
 * Wraps a named date-time feature as a FeatureValue, with null or zero for every other base
 * argument.
 */
using Velvimex.Licensing.Api.Models.Entities;

namespace Velvimex.Licensing.Api.Models.Dto;

/// <summary>
/// DateTimeValue goes into the base's sixth argument.
/// </summary>
public record DateTimeFeatureValue(string Name, FeatureEntity.FeatureType FeatureType, DateTime DateTimeValue)
    : FeatureValue(Name, FeatureType, null, 0d, 0, DateTimeValue, null);
