/*
 * License list row pairing product and organization ids with their names, plus creation and expiry
 * dates.
 */
namespace Velvimex.Licensing.Api.Models.Dto;

public record LicenseListItem(int Id, int ProductId, string ProductName, int OrganizationId, string OrganizationName, DateTime Created, DateTime Expires);
