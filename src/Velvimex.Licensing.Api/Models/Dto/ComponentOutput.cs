/*
 * Component record that nests its features and child modules, each module itself a
 * ComponentOutput, with license and certificate flags.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Velvimex.Licensing.Api.Models.Dto
{
    public record ComponentOutput(
        int Id,
        int? OrganizationId,
        string Name,
        string OrganizationName,
        IList<FeatureOutput> Features,
        IList<ComponentOutput> Modules,
        string Description,
        bool IsLicense,
        bool LicenseApplied,
        bool CertificateUploaded
        )
    {
        /// <summary>
        /// System.Text.Json skips this property, and it is set after construction rather than
        /// through the positional constructor.
        /// </summary>
        [JsonIgnore]
        public int? ParentId { get; set; }
    }
}
