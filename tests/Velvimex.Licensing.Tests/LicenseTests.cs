using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Velvimex.Licensing.Api.RouterClasses;

namespace Velvimex.Licensing.Tests;

[Collection("api")]
public class LicenseTests(ApiFixture api)
{
    /// <summary>
    /// A new self-signed 2048-bit RSA certificate, exported as PFX locked with the given password.
    /// </summary>
    private static byte[] Certificate(string password)
    {
        using var key = RSA.Create(2048);
        using var certificate = new CertificateRequest("CN=Customer", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddYears(1));
        return certificate.Export(X509ContentType.Pfx, password);
    }

    private async Task<int> IssueAsync(int organizationId, string product, string expires = "2030-12-31T00:00:00", string module = "Core")
    {
        // The product goes as a JSON component tree with isLicense true; the EULA and the
        // certificate go as files.
        var form = new MultipartFormDataContent
        {
            { new StringContent($$$"""{"name":"{{{product}}}","description":"p","isLicense":true,"features":[{"name":"Users","featureType":2,"integerValue":10}],"modules":[{"name":"{{{module}}}","features":[],"modules":[]}]}"""), "productJson" },
            { new ByteArrayContent("EULA text"u8.ToArray()), "eulaFile", "eula.pdf" },
            { new StringContent("eula.pdf"), "eulaFileName" },
            { new StringContent(expires), "expires" },
            { new ByteArrayContent(Certificate("secret")), "certificate", "customer.pfx" },
            { new StringContent("secret"), "certificatePassword" }
        };
        // org-id names the customer organization in the query string, not in the form.
        var response = await api.Client.PostAsync($"/ajax/license?org-id={organizationId}", form);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<int>();
    }

    private Task<int> OrganizationAsync(string name) => api.PostJsonAsync("/ajax/organization", $$$"""{"name":"{{{name}}}","contacts":{"contactList":[]}}""");

    private static MultipartFormDataContent Upload(string name, byte[] content, string fileName, params (string Name, string Value)[] fields)
    {
        var form = new MultipartFormDataContent { { new ByteArrayContent(content), name, fileName } };
        foreach (var field in fields)
        {
            form.Add(new StringContent(field.Value), field.Name);
        }

        return form;
    }

    [Fact]
    public async Task Issue_StoresTheLicenseProductAndKeepsACertificate()
    {
        var id = await IssueAsync(await OrganizationAsync("Issue Org"), "Issued");

        var license = api.Db(db => db.Licenses.Include(l => l.Product).Single(l => l.Id == id));
        // The licence's product is stored as a Component flagged IsLicense.
        Assert.Equal(("Issued", true), (license.Product.Name, license.Product.IsLicense));
        Assert.Equal("EULA text", Encoding.UTF8.GetString(license.Eula));
        Assert.NotEmpty(license.LicenseFile);
        // Issuing leaves the certificate in the Settings row named Certificate.
        Assert.NotNull(api.Db(db => db.Settings.Single(s => s.Name == "Certificate").BytesValue));
    }

    [Fact]
    public async Task Get_GivesTheProductTreeAndDates()
    {
        var id = await IssueAsync(await OrganizationAsync("Get Org"), "Fetched");

        var license = await api.GetAsync($"/ajax/license/{id}");
        // module holds the product tree: the product name at the top and its module Core below.
        Assert.Equal(("Fetched", "Core", false), ((string)license["module"]["name"], (string)license["module"]["modules"][0]["name"], (bool)license["licenseApplied"]));
        Assert.Equal(("2030-12-31T00:00:00", "eula.pdf"), ((string)license["expires"], (string)license["eulaFileName"]));
    }

    [Fact]
    public async Task ListAndCount_FilterSearchSortAndPage()
    {
        var marker = Guid.NewGuid().ToString("N");
        var organization = await OrganizationAsync($"Org {marker}");
        await IssueAsync(organization, "Beta", "2031-01-01T00:00:00");
        await IssueAsync(organization, "Alpha", "2032-01-01T00:00:00");
        await IssueAsync(await OrganizationAsync("Another Org"), "Gamma", module: $"M{marker}");

        async Task<string[]> Products(string query) => (await api.GetAsync($"/ajax/license?{query}")).AsArray().Select(l => (string)l["productName"]).ToArray();
        // Created order follows issue order, and Beta was issued first.
        Assert.Equal(["Beta", "Alpha"], await Products($"org-id={organization}&$sort=created"));
        // Alpha expires later (2032), so it leads in descending order.
        Assert.Equal(["Alpha", "Beta"], await Products($"org-id={organization}&$sort=expires&$sort-direction=desc"));
        Assert.Equal(["Alpha"], await Products($"org-id={organization}&$sort=product&$count=1"));
        // The marker is in the organization name for two licences and in a module name for Gamma;
        // search ignores case.
        Assert.Equal(3, (await Products($"$search={marker.ToUpperInvariant()}")).Length);
        // Descending by organization name puts the two of "Org …" before "Another Org", so
        // skipping 2 leaves Gamma.
        Assert.Equal(["Gamma"], await Products($"$search={marker}&$sort=organization&$sort-direction=desc&$skip=2"));
        // Only this organization's two licences; Gamma belongs to another.
        Assert.Equal(2, (int)await api.GetAsync($"/ajax/license/count?org-id={organization}"));
    }

    [Fact]
    public async Task Download_LicenseIsSignedWithTheTestCertificateOverJsonAndEula()
    {
        var id = await IssueAsync(await OrganizationAsync("Download Org"), "Downloaded");

        // The download is a zip holding License.json, Eula and Signature.
        using var zip = new ZipArchive(await api.Client.GetStreamAsync($"/ajax/license/{id}/download/license"));
        byte[] Entry(string name)
        {
            using var stream = new MemoryStream();
            zip.GetEntry(name)!.Open().CopyTo(stream);
            return stream.ToArray();
        }

        var assembly = typeof(RouterBase).Assembly;
        using var pfx = new MemoryStream();
        // The test certificate is embedded in the API assembly; the resource name is the assembly
        // name plus the folder path.
        assembly.GetManifestResourceStream($"{assembly.GetName().Name}.Certificates.Test.pfx")!.CopyTo(pfx);
        using var certificate = X509CertificateLoader.LoadPkcs12(pfx.ToArray(), "test");
        Assert.Contains("\"name\":\"Downloaded\"", Encoding.UTF8.GetString(Entry("License.json")));
        // The signature covers License.json followed directly by the EULA bytes, as RSA PKCS#1
        // v1.5 over SHA-256.
        Assert.True(certificate.GetRSAPublicKey()!.VerifyData((byte[])[.. Entry("License.json"), .. Entry("Eula")], Entry("Signature"), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

        var eula = await api.Client.GetAsync($"/ajax/license/{id}/download/eula");
        Assert.Equal(("application/pdf", "EULA text"), (eula.Content.Headers.ContentType!.MediaType, await eula.Content.ReadAsStringAsync()));
        var stored = api.Db(db => db.Settings.Single(s => s.Name == "Certificate").BytesValue);
        // The certificate download gives back the stored Settings bytes unchanged.
        Assert.Equal(stored, await api.Client.GetByteArrayAsync($"/ajax/license/{id}/download/certificate"));
    }

    [Fact]
    public async Task Delete_RemovesTheLicenseAndItsProduct()
    {
        var id = await IssueAsync(await OrganizationAsync("Delete Org"), "Deleted");
        var productId = api.Db(db => db.Licenses.Single(l => l.Id == id).ProductId);

        (await api.Client.DeleteAsync($"/ajax/license/{id}")).EnsureSuccessStatusCode();

        // The product component and any child of it go with the licence.
        Assert.False(api.Db(db => db.Licenses.Any(l => l.Id == id) || db.Components.Any(c => c.Id == productId || c.ComponentId == productId)));
    }

    [Fact]
    public async Task Settings_StoreACertificateThatOpensWithItsPassword()
    {
        var organization = await OrganizationAsync("Settings Org");
        // A PFX locked with "right" but sent with "wrong" is refused, and the stored file name
        // does not become wrong.pfx.
        var refused = await api.Client.PostAsync("/ajax/license/settings", Upload("certificate", Certificate("right"), "wrong.pfx", ("password", "wrong")));
        Assert.False(refused.IsSuccessStatusCode);
        Assert.NotEqual("wrong.pfx", (string)(await api.GetAsync("/ajax/license/settings"))["fileName"]);

        (await api.Client.PostAsync("/ajax/license/settings", Upload("certificate", Certificate("right"), "right.pfx", ("password", "right")))).EnsureSuccessStatusCode();
        // org-id adds the organization's name to the settings.
        var settings = await api.GetAsync($"/ajax/license/settings?org-id={organization}");
        Assert.Equal(("right.pfx", false, "Settings Org"), ((string)settings["fileName"], (bool)settings["signMode"], (string)settings["organizationName"]));
    }

    [Fact]
    public async Task Apply_RefusesIncompleteFilesAndTheLicenseServerRefusesTheRest()
    {
        static byte[] Zip(params string[] entries)
        {
            using var stream = new MemoryStream();
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                foreach (var entry in entries)
                {
                    using var writer = new StreamWriter(zip.CreateEntry(entry).Open());
                    // Only License.json gets JSON; every other entry holds the single character x.
                    writer.Write(entry == "License.json" ? """{"product":{"name":"Velvimex Licensing"}}""" : "x");
                }
            }

            return stream.ToArray();
        }

        // A missing entry gives 400 with a JSON string naming the entry.
        var noJson = await api.Client.PostAsync("/ajax/license/apply", Upload("license", Zip("Signature"), "License.zip"));
        Assert.Equal((HttpStatusCode.BadRequest, "\"Invalid license file: License.json not found.\""), (noJson.StatusCode, await noJson.Content.ReadAsStringAsync()));
        var noSignature = await api.Client.PostAsync("/ajax/license/apply", Upload("license", Zip("License.json"), "License.zip"));
        Assert.Equal((HttpStatusCode.BadRequest, "\"Invalid license file: Signature not found.\""), (noSignature.StatusCode, await noSignature.Content.ReadAsStringAsync()));

        // A file with both entries is accepted and kept under Licenses, though the licence server
        // refuses its content: info stays empty and licences are not marked applied.
        try
        {
            (await api.Client.PostAsync("/ajax/license/apply", Upload("license", Zip("License.json", "Signature"), "License.zip"))).EnsureSuccessStatusCode();
            Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "Licenses", "License.zip")));
            Assert.Equal("", await api.Client.GetStringAsync("/ajax/license/info"));
            Assert.False((bool)(await api.GetAsync("/ajax/license/settings"))["signMode"]);
            var id = await IssueAsync(await OrganizationAsync("Apply Org"), "After apply");
            Assert.False((bool)(await api.GetAsync($"/ajax/license/{id}"))["licenseApplied"]);
        }
        finally
        {
            // Removes the applied file so it does not reach other tests or later runs.
            Directory.Delete(Path.Combine(AppContext.BaseDirectory, "Licenses"), recursive: true);
        }
    }
}
