/*
 * A customer organization; its contact details start empty and are owned by it.
 */
using Velvimex.Licensing.Api.Models.Entities.Owned;

namespace Velvimex.Licensing.Api.Models.Entities;

public class Organization : BaseEntity
{
    public string Name { get; set; }
    public string Description { get; set; }
    public Contacts Contacts { get; set; } = new();
}
