/*
 * Maps a flat feature request, which has a slot for every kind of value, into either a typed
 * feature entity or a typed FeatureValue record. Both explicit conversions switch on FeatureType
 * and copy only the slot that matches that type, so values in the other slots are dropped. The
 * name and the type itself are copied in every handled case.
 */
using Velvimex.Licensing.Api.Models.Entities;

namespace Velvimex.Licensing.Api.Models.Dto;

/// <summary>
/// The value parameters that do not match FeatureType are accepted but ignored by both conversions;
/// for example Integer with IntegerValue 5 and StringValue "x" keeps only 5.
/// </summary>
public record FeatureInput(string Name, FeatureEntity.FeatureType FeatureType, string Version, int IntegerValue,
    double DoubleValue, string StringValue, DateTime DateTimeValue)
{
    public static explicit operator FeatureEntity.Feature(FeatureInput input)
    {
        FeatureEntity.Feature feature = null;
        switch (input.FeatureType)
        {
            case FeatureEntity.FeatureType.Version:
                feature = new FeatureEntity.VersionFeature { Version = input.Version };
                break;

            case FeatureEntity.FeatureType.Integer:
                feature = new FeatureEntity.IntegerFeature { IntegerValue = input.IntegerValue };
                break;

            case FeatureEntity.FeatureType.Float:
                feature = new FeatureEntity.FloatFeature { DoubleValue = input.DoubleValue };
                break;

            case FeatureEntity.FeatureType.String:
                feature = new FeatureEntity.StringFeature { StringValue = input.StringValue };
                break;

            case FeatureEntity.FeatureType.DateTime:
                feature = new FeatureEntity.DateTimeFeature { DateTimeValue = input.DateTimeValue };
                break;

            // Types without a dedicated entity subclass still produce a base Feature, so this
            // conversion does not return null for any FeatureType value.
            default:
                feature = new FeatureEntity.Feature();
                break;
        }

        // These are set after the switch so that every branch, the default one included, gets the
        // name and type.
        feature.Name = input.Name;
        feature.Type = input.FeatureType;

        return feature;
    }

    // ReSharper disable once InconsistentNaming
    public static explicit operator FeatureValue(FeatureInput input)
    {
        FeatureValue value = null;
        // Unlike the entity conversion there is no default branch: any other FeatureType, such as
        // Link, leaves value null and null is returned.
        switch (input.FeatureType)
        {
            case FeatureEntity.FeatureType.Version:
                value = new VersionFeatureValue(input.Name, input.FeatureType, input.Version);
                break;

            case FeatureEntity.FeatureType.Integer:
                value = new IntegerFeatureValue(input.Name, input.FeatureType, input.IntegerValue);
                break;

            case FeatureEntity.FeatureType.Float:
                value = new FloatFeatureValue(input.Name, input.FeatureType, input.DoubleValue);
                break;

            case FeatureEntity.FeatureType.String:
                value = new StringFeatureValue(input.Name, input.FeatureType, input.StringValue);
                break;

            case FeatureEntity.FeatureType.DateTime:
                value = new DateTimeFeatureValue(input.Name, input.FeatureType, input.DateTimeValue);
                break;
        }

        return value;
    }
}
