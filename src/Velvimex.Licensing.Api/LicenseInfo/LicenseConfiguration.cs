using System.IO.Compression;
using System.Text.Json;

namespace Velvimex.Licensing.Api.LicenseInfo;

/// <summary>
/// The licence applied to this program. LicenseData is set only when the licence server accepts the
/// applied licence file; otherwise it stays empty.
/// </summary>
public class LicenseConfiguration
{
    public LicenseData LicenseData { get; private set; }

    public async Task LoadAsync(SemaphoreSlim semaphore, IHttpClientFactory httpClientFactory)
    {
        var zipFile = Path.Combine(AppContext.BaseDirectory, "Licenses", "License.zip");
        await semaphore.WaitAsync();
        try
        {
            LicenseData = null;
            if (!File.Exists(zipFile))
            {
                return;
            }

            var zip = await File.ReadAllBytesAsync(zipFile);
            var client = httpClientFactory.CreateClient(nameof(LicenseConfiguration));
            using var response = await client.PostAsync("validate", new ByteArrayContent(zip));
            if (!response.IsSuccessStatusCode)
            {
                return;
            }

            using var archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read);
            await using var licenseJson = archive.GetEntry("License.json")!.Open();
            using var license = await JsonDocument.ParseAsync(licenseJson);
            LicenseData = new LicenseData { ProductName = license.RootElement.GetProperty("product").GetProperty("name").GetString() };
        }
        catch (HttpRequestException)
        {
            // An unreachable licence server is no yes: the licence stays unapplied.
        }
        finally
        {
            semaphore.Release();
        }
    }
}

public class LicenseData
{
    public string ProductName { get; set; }
}
