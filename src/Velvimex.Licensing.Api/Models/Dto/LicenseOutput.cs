/*
 * License output with its component, an applied flag, validity dates and EULA file name.
 */
namespace Velvimex.Licensing.Api.Models.Dto;

public record LicenseOutput(int id, ComponentOutput Module, bool LicenseApplied, DateTime Created, DateTime Expires, string EulaFileName);
