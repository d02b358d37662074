/*
 * Reads a license back from the gzip-compressed JSON file that Program writes, and deserializes it
 * into the License model tree. The parameterless overload opens the file and passes the stream to
 * the stream overload, which does all the decoding.
 */
using Velvimex.Licensing.TestClient.Models;
using System.IO.Compression;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Text.Unicode;

namespace Velvimex.Licensing.TestClient;

internal class LicenseLoader
{
    public static async Task<License> LoadAsync()
    {
        // Resolved against the current working directory: four folders up, then into Web.
        using var stream = File.OpenRead(@"..\..\..\..\Web\licensing.aml");
        return await LoadAsync(stream);
    }

    public static async Task<License> LoadAsync(Stream stream)
    {
        // With leaveOpen false, the caller's stream is disposed together with the gzip stream.
        using (var gzipStream = new GZipStream(stream, CompressionMode.Decompress, leaveOpen: false))
        {
            using var memoryStream = new MemoryStream();
            await gzipStream.CopyToAsync(memoryStream);

            var bytes = memoryStream.ToArray();

            // These options mirror Program's. The DefaultJsonTypeInfoResolver applies the
            // attributes on Feature, so each featureType value selects the matching subtype.
            var jsonSettings = new JsonSerializerOptions
            {
                Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
                Converters =
                    {
                        new JsonStringEnumConverter()
                    },
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,

                // required for the polymorphism
                TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
                WriteIndented = true
            };

            return JsonSerializer.Deserialize<License>(bytes, jsonSettings)!;
        }
    }
}
