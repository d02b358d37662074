/*
 * Flat row with a component id plus product and organization ids and names.
 */
namespace Velvimex.Licensing.Api.Models.Dto
{
    public record ComponentListItem(int Id, int ProductId, string ProductName, int OrganizationId, string OrganizationName);
}
