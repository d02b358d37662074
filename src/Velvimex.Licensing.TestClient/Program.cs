/*
 * Builds a sample license whose product and module tree covers each feature subtype. It then
 * serializes the license to JSON, gzip-compresses it and writes it to the licensing.aml file that
 * LicenseLoader reads. These serializer options must match the loader's so that polymorphic
 * features survive the round trip.
 */
using Velvimex.Licensing.TestClient.Models;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Text.Unicode;

// The module Expires dates below have Unspecified kind, so ToUniversalTime treats them as local
// time. The stored instant therefore shifts by the machine's UTC offset.
var product = new Component
{
    Name = "Product A",
    Description = "Lorem ipsum dolor sit amet, consectetuer adipiscing elit, " +
                  "sed diam nonummy nibh euismod tincidunt ut laoreet dolore magna aliquam erat volutpat. " +
                  "Ut wisi enim ad minim veniam, quis nostrud exerci tation ullamcorper suscipit lobortis nisl ut aliquip ex ea commodo consequat. " +
                  "Duis autem vel eum iriure dolor in hendrerit in vulputate velit esse molestie consequat, vel illum dolore eu feugiat nulla facilisis at vero eros et accumsan et iusto odio dignissim qui blandit praesent luptatum zzril delenit augue duis dolore te feugait nulla facilisi. " +
                  "Nam liber tempor cum soluta nobis eleifend option congue nihil imperdiet doming id quod mazim placerat facer possim assum. " +
                  "Nihil molestiae consequat, vel illum dolore eu feugiat nulla facilisis. " +
                  "Nam liber tempor cum soluta nobis eleifend option congue nihil imperdiet doming id quod mazim placerat facer possim assum.",
    Features =
    [
        new VersionFeature { Name = "Version", Version = "1.0.0.0" }
    ],
    Modules =
    [
        new Component
        {
            // The empty Features list is written as []. The null Description and Modules are
            // omitted because of WhenWritingNull.
            Name = "Module 1",
            Description = null,
            Features = []
        },

        new Component
        {
            Name = "Module 2",
            Description = null,
            Features =
            [
                new DateTimeFeature { Name = "Expires", DateTimeValue = new DateTime(2025, 7, 22).ToUniversalTime() }
            ]
        },

        new Component
        {
            Name = "Module 3",
            Description = null,
            Features =
            [
                new DateTimeFeature { Name = "Expires", DateTimeValue = new DateTime(2025, 7, 30).ToUniversalTime() }
            ],
            Modules =
            [
                new Component
                {
                    // Module 3.1 holds the integer, float and string features, so together with
                    // the product's version and the modules' dates, every subtype appears in the
                    // file.
                    Name = "Module 3.1",
                    Description = null,
                    Features =
                    [
                        new IntegerFeature { Name = "Users", IntegerValue = 5 },
                        new FloatFeature { Name = "Connections", DoubleValue = 4.56 },
                        new StringFeature { Name = "Device", StringValue = "Raspberry Pi 4" }
                    ]
                }
            ]
        },
    ]
};

// Eula stays null and is therefore left out of the JSON.
var license = new License
{
    Created = new DateTime(2012, 1, 1, 0, 0, 0, DateTimeKind.Utc),
    Expires = new DateTime(2025, 12, 31, 0, 0, 0, DateTimeKind.Utc),
    Product = product
};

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

// File.Create truncates any existing license file before the new bytes exist. The path is relative
// to the working directory, as in the loader.
using var stream = File.Create(@"..\..\..\..\Web\licensing.aml");

var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(license, jsonSettings));

using var outputStream = new MemoryStream();

// With leaveOpen true, outputStream stays usable after the gzip stream is disposed. Disposing the
// gzip stream flushes the final compressed block and the gzip trailer, so ToArray must run after
// this block.
using (var gzipStream = new System.IO.Compression.GZipStream(outputStream, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
{
    gzipStream.Write(bytes, 0, bytes.Length);
}

bytes = outputStream.ToArray();

await stream.WriteAsync(bytes, 0, bytes.Length);
// Flushes the compressed bytes to the file before the using declarations close it at the end of
// the program.
await stream.FlushAsync();
