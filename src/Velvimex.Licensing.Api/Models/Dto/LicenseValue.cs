/*
 * License value pairing creation and expiry dates with a product component value.
 */
namespace Velvimex.Licensing.Api.Models.Dto;

public record LicenseValue(DateTime Created, DateTime Expires, ComponentValue Product);
