/*
 * Turns a posted component tree into either the Component entity graph or a ComponentValue tree.
 * Modules are converted recursively, and each feature through its own explicit conversion.
 */
using Velvimex.Licensing.Api.Models.Entities;

namespace Velvimex.Licensing.Api.Models.Dto;

public record ComponentInput(string Name, string Description, IList<ComponentInput> Modules, IList<FeatureInput> Features, bool IsLicense)
{
    public static explicit operator Component(ComponentInput input) => new()
    {
        Name = input.Name,
        Description = input.Description,
        IsLicense = input.IsLicense,
        Components = (input.Modules ?? []).Select(m => (Component)m).ToList(),
        Features = (input.Features ?? []).Select(f => (FeatureEntity.Feature)f).ToList()
    };

    public static explicit operator ComponentValue(ComponentInput input) =>
        new(input.Name, input.Description, (input.Modules ?? []).Select(m => (ComponentValue)m).ToList(),
            (input.Features ?? []).Select(f => (FeatureValue)f).ToList());
}
