/*
 * Feature output that adds a string value to the base id, name and feature type.
 */
using Velvimex.Licensing.Api.Models.Entities;

namespace Velvimex.Licensing.Api.Models.Dto;

public record StringFeatureOutput(int Id, string Name, FeatureEntity.FeatureType FeatureType, string StringValue) : FeatureOutput(Id, Name, FeatureType);
