// Stand-in for SystemTextJsonPatch.Operations.Operation (see JsonPatchDocument.cs).
namespace SystemTextJsonPatch.Operations;

public class Operation
{
    public string? Op { get; set; }
    public string? Path { get; set; }
    public string? From { get; set; }
    public object? Value { get; set; }
}
