using System.Diagnostics;
using Velvimex.Licensing.TestClient;
using Velvimex.Licensing.TestClient.Models;

namespace Velvimex.Licensing.Tests;

public class TestClientTests
{
    [Fact]
    public async Task Program_WritesTheSampleLicenseThatLicenseLoaderReadsBack()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            using (var program = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Velvimex.Licensing.TestClient.dll")]) { WorkingDirectory = folder })!)
            {
                await program.WaitForExitAsync();
                Assert.Equal(0, program.ExitCode);
            }

            License license;
            await using (var file = File.OpenRead(Path.Combine(folder, @"..\..\..\..\Web\licensing.aml")))
            {
                license = await LicenseLoader.LoadAsync(file);
            }

            Assert.Equal((new DateTime(2012, 1, 1), new DateTime(2025, 12, 31)), (license.Created, license.Expires));
            Assert.Equal("Product A", license.Product.Name);
            Assert.Equal("1.0.0.0", Assert.IsType<VersionFeature>(Assert.Single(license.Product.Features!)).Version);
            Assert.Equal(["Module 1", "Module 2", "Module 3"], license.Product.Modules!.Select(m => m.Name));
            var features = license.Product.Modules!.Last().Modules!.Single().Features!.ToList();
            Assert.Equal(5, Assert.IsType<IntegerFeature>(features[0]).IntegerValue);
            Assert.Equal(4.56, Assert.IsType<FloatFeature>(features[1]).DoubleValue);
            Assert.Equal("Raspberry Pi 4", Assert.IsType<StringFeature>(features[2]).StringValue);
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
