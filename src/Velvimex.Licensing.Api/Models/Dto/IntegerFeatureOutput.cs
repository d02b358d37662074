/*
 * Feature output that adds an integer value to the base id, name and feature type.
 */
using Velvimex.Licensing.Api.Models.Entities;

namespace Velvimex.Licensing.Api.Models.Dto;

public record IntegerFeatureOutput(int Id, string Name, FeatureEntity.FeatureType FeatureType, int IntegerValue) : FeatureOutput(Id, Name, FeatureType);
