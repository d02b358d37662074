/*
 * Tree node of a licensed product: a named component with features and nested modules.
 */
namespace Velvimex.Licensing.TestClient.Models;

internal class Component
{
    public required string Name { get; init; }

    public string? Description { get; init; }

    public ICollection<Component>? Modules { get; init; }

    public required ICollection<Feature>? Features { get; init; }
}
