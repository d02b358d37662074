/*
 * Root of the license file: validity dates, the product component tree, and optional EULA bytes.
 */
using System.Text.Json.Serialization;

namespace Velvimex.Licensing.TestClient.Models;

internal class License
{
    public DateTime Created { get; init; }

    public DateTime Expires { get; init; }

    public required Component Product { get; init; }

    public byte[]? Eula
    {
        get;
        set;
    }
}
