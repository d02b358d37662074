/*
 * Feature value that holds only an integer; the other value slots get null, zero or default.
 */
using Velvimex.Licensing.Api.Models.Entities;

namespace Velvimex.Licensing.Api.Models.Dto;

public record IntegerFeatureValue(string Name, FeatureEntity.FeatureType FeatureType, int IntegerValue) : FeatureValue(Name, FeatureType, null, 0d, IntegerValue, default!, null);
