/*
 * Organization list row with id, name, description and its owned Contacts value.
 */
using Velvimex.Licensing.Api.Models.Entities.Owned;

namespace Velvimex.Licensing.Api.Models.Dto;

public record OrganizationListItem(int Id, string Name, string Description, Contacts Contacts);
