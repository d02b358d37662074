// Stand-in for the SystemTextJsonPatch package, which no registry here serves: a JSON Patch
// document bound from a JSON array, whose operations the handlers read, and ApplyTo, which hands the
// operations to Microsoft.AspNetCore.JsonPatch.SystemTextJson.
using System.Text.Json;
using System.Text.Json.Serialization;
using SystemTextJsonPatch.Operations;
using AspNetJsonPatch = Microsoft.AspNetCore.JsonPatch.SystemTextJson;

namespace SystemTextJsonPatch;

[JsonConverter(typeof(JsonPatchDocumentConverter))]
public class JsonPatchDocument
{
    public List<Operation> Operations { get; } = new();

    public void ApplyTo(object objectToApplyTo)
    {
        var operations = Operations.Select(o => new AspNetJsonPatch.Operations.Operation(o.Op, o.Path, o.From, o.Value)).ToList();
        new AspNetJsonPatch.JsonPatchDocument(operations, JsonSerializerOptions.Web).ApplyTo(objectToApplyTo);
    }
}

/// <summary>
/// Reads a JSON Patch array. A value keeps its JSON kind: text as string, numbers as decimal,
/// true and false as bool, objects and arrays as JsonElement.
/// </summary>
public class JsonPatchDocumentConverter : JsonConverter<JsonPatchDocument>
{
    public override JsonPatchDocument Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var document = new JsonPatchDocument();
        foreach (var element in JsonElement.ParseValue(ref reader).EnumerateArray())
        {
            document.Operations.Add(new Operation
            {
                Op = element.TryGetProperty("op", out var op) ? op.GetString() : null,
                Path = element.TryGetProperty("path", out var path) ? path.GetString() : null,
                From = element.TryGetProperty("from", out var from) ? from.GetString() : null,
                Value = element.TryGetProperty("value", out var value) ? ToValue(value) : null
            });
        }

        return document;
    }

    private static object? ToValue(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString(),
        JsonValueKind.Number => value.GetDecimal(),
        JsonValueKind.True or JsonValueKind.False => value.GetBoolean(),
        JsonValueKind.Null => null,
        _ => value.Clone()
    };

    public override void Write(Utf8JsonWriter writer, JsonPatchDocument value, JsonSerializerOptions options) =>
        JsonSerializer.Serialize(writer, value.Operations, options);
}
