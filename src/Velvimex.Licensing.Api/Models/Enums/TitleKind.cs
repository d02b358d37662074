/*
 * A contact's form of address; None stands for no title.
 */
namespace Velvimex.Licensing.Api.Models.Enums;

public enum TitleKind
{
    None,
    Mr,
    Ms,
    Dr
}
