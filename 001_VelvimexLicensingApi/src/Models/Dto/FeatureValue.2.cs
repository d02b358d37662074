using System.Diagnostics.CodeAnalysis;
using Velvimex.Licensing.Api.Models.Entities;

namespace Velvimex.Licensing.Api.Models.Dto
{
    /// <summary>
    /// Base for every feature value: each subclass sets only its own typed slot and leaves the
    /// others at their defaults (null, 0 or default DateTime), so a reader must pick the slot by
    /// FeatureType rather than by which value is non-default.
    /// </summary>
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    [SuppressMessage("ReSharper", "BuiltInTypeReferenceStyleForMemberAccess")]
    [SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
    [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]
    public abstract record FeatureValue(
        string Name,
        FeatureEntity.FeatureType FeatureType,
        string? StringValue = null, double DoubleValue = 0, int IntValue = 0, DateTime DateTimeValue = new(), string? GuidValue = null);

    /// <summary>
    /// Only this subtype fixes FeatureType to Link; the others take it from the caller, so it can
    /// disagree with the slot they fill.
    /// </summary>
    public record LinkFeatureValue(string Name, string StringValue)
        : FeatureValue(Name, FeatureEntity.FeatureType.Link, StringValue);

    public record FloatFeatureValue(string Name, FeatureEntity.FeatureType FeatureType, double DoubleValue)
        : FeatureValue(Name, FeatureType, DoubleValue: DoubleValue);

    public record StringFeatureValue(string Name, FeatureEntity.FeatureType FeatureType, string? StringValue)
        : FeatureValue(Name, FeatureType, StringValue);

    public record IntFeatureValue(string Name, FeatureEntity.FeatureType FeatureType, int IntValue)
        : FeatureValue(Name, FeatureType, IntValue: IntValue);

    public record DateTimeFeatureValue(string Name, FeatureEntity.FeatureType FeatureType, DateTime DateTimeValue)
        : FeatureValue(Name, FeatureType, DateTimeValue: DateTimeValue);
}
