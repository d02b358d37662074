/*
 * Carries license request data and turns it, by explicit casts, into either a stored License
 * entity or a LicenseValue. Both casts convert ProductInput through its own explicit cast and take
 * the creation time from DateTime.UtcNow at the moment of casting, so two casts of one input can
 * differ in time.
 */
using Velvimex.Licensing.Api.Models.Entities;

namespace Velvimex.Licensing.Api.Models.Dto;

public class LicenseInput
{
    public ComponentInput? ProductInput { get; set; }
    public string? EulaFileName { get; set; }
    public DateTime Expires { get; set; }
    public int OrganizationId { get; set; }

    public static explicit operator License(LicenseInput input)
    {
        var product = (Component)input.ProductInput!;
        return new License
        {
            Product = product,
            EulaFileName = input.EulaFileName,
            Expires = input.Expires,
            OrganizationId = input.OrganizationId,
            Created = DateTime.UtcNow
        };
    }

    public static explicit operator LicenseValue(LicenseInput input)
    {
        return new(DateTime.UtcNow, input.Expires, (ComponentValue)input.ProductInput!);
    }
}
