/*
 * Feature output record that adds a floating-point value to the shared id, name and type.
 */
using Velvimex.Licensing.Api.Models.Entities;

namespace Velvimex.Licensing.Api.Models.Dto;

public record FloatFeatureOutput(int Id, string Name, FeatureEntity.FeatureType FeatureType, double DoubleValue) :
    FeatureOutput(Id, Name, FeatureType);
