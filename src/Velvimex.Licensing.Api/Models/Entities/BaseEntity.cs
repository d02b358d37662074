/*
 * Gives every entity the integer Id used as its key.
 */
namespace Velvimex.Licensing.Api.Models.Entities;

public class BaseEntity
{
    public int Id { get; set; }
}
