/*
 * Feature output that adds a DateTime value to the inherited id, name and feature type.
 */
using Velvimex.Licensing.Api.Models.Entities;
using System;

namespace Velvimex.Licensing.Api.Models.Dto
{
    public record DateTimeFeatureOutput(int Id, string Name, FeatureEntity.FeatureType FeatureType, DateTime DateTimeValue) : FeatureOutput(Id, Name, FeatureType);
}
