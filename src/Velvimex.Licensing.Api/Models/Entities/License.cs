/*
 * One organization's licence for a component: creation and expiry dates, an EULA file with its
 * name, and the licence file bytes.
 */
namespace Velvimex.Licensing.Api.Models.Entities;

public class License : BaseEntity
{
    public Component Product { get; set; }
    public int ProductId { get; set; }
    public Organization Organization { get; set; }
    public int OrganizationId { get; set; }
    public DateTime Created { get; set; }
    public DateTime Expires { get; set; }
    public byte[] Eula { get; set; }
    public string EulaFileName { get; set; }
    public byte[] LicenseFile { get; set; }
}
