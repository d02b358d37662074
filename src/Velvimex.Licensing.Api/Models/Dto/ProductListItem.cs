/*
 * Product list entry whose id and name come from the primary constructor.
 */
namespace Velvimex.Licensing.Api.Models.Dto;

public class ProductListItem(int id, string name)
{
    public int Id { get; init; } = id;
    public string? Name { get; init; } = name;
}
