/*
 * Recursive component value holding a name, description, nested modules and features.
 */
using System.Collections.Generic;

namespace Velvimex.Licensing.Api.Models.Dto
{
    public record ComponentValue(string Name, string Description, ICollection<ComponentValue> Modules, ICollection<FeatureValue> Features);
}
