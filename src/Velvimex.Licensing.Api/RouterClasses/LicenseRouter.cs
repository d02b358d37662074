/*
 * Exposes HTTP endpoints under /ajax/license that create, sign, store, list, download and delete
 * license records. They also manage a single "Certificate" settings row and the application's own
 * applied license archive. Creating a license builds a zip with License.json, an optional Eula
 * entry and an RSA SHA-256 signature over the JSON bytes followed by the EULA bytes, and stores
 * that zip on the License entity. The signing certificate is the stored Certificate setting, whose
 * password is kept encrypted by a data protector, when the injected configuration already holds
 * license data; otherwise it is a test PFX embedded in the assembly. Applying a license writes
 * Licenses/License.zip under the app's base directory while holding the shared semaphore, then
 * reloads the configuration.
 */
using Velvimex.Licensing.Api.Data;
using Velvimex.Licensing.Api.LicenseInfo;
using Velvimex.Licensing.Api.Models.Dto;
using Velvimex.Licensing.Api.Models.Entities;
using Velvimex.Licensing.Api.SearchSpecifications;
using Ardalis.Specification;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Mvc;
using Npgsql;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using static System.Net.Mime.MediaTypeNames;

namespace Velvimex.Licensing.Api.RouterClasses;

public class LicenseRouter : ComponentRouter
{
    /// <summary>
    /// Injected configuration whose LicenseData being non-null selects stored-certificate signing
    /// in PostAsync and is reported to clients as SignMode.
    /// </summary>
    private readonly IOptions<LicenseConfiguration> licenseConfiguration;
    private readonly IHttpClientFactory httpClientFactory;
    /// <summary>
    /// Semaphore resolved from DI and also handed to LoadAsync, so writing License.zip here and
    /// loading it there use the same lock object.
    /// </summary>
    private readonly SemaphoreSlim semaphore;
    /// <summary>
    /// Protector created with the purpose "PasswordProtector"; Unprotect only accepts values
    /// protected under the same purpose, so changing this string would make already stored
    /// certificate passwords unreadable.
    /// </summary>
    private readonly IDataProtector dataProtector;

    public LicenseRouter(IOptions<LicenseConfiguration> licenseConfiguration, 
        [FromServices] IHttpClientFactory httpClientFactory, IDataProtectionProvider dataProtectionProvider, [FromServices] SemaphoreSlim semaphore) : base(licenseConfiguration)
    {
        // Base path that every route in AddRoutes is built from.
        RouteTemplate = "/ajax/license";
        this.licenseConfiguration = licenseConfiguration;
        this.httpClientFactory = httpClientFactory;
        this.semaphore = semaphore;
        dataProtector = dataProtectionProvider.CreateProtector("PasswordProtector");
    }

    public override void AddRoutes(WebApplication app)
    {
        var url = $"{RouteTemplate}/{{id}}";
        app.MapGet(url, GetAsync);
        // Literal segments such as /count and /info take precedence over the {id} parameter in
        // ASP.NET routing, so these paths do not reach GetAsync.
        app.MapGet($"{RouteTemplate}/count", GetLicenseCountAsync);
        app.MapPost($"{RouteTemplate}/apply", ApplyLicenseAsync).DisableAntiforgery();

        app.MapPost($"{RouteTemplate}/settings", UploadLicenseSettingsAsync).DisableAntiforgery();
        app.MapGet($"{RouteTemplate}/info", GetLicenseInfoAsync);
        app.MapGet($"{RouteTemplate}/settings", GetLicenseSettingsAsync);

        app.MapGet($"{RouteTemplate}", SearchLicenseAsync);
        app.MapGet($"{RouteTemplate}/{{id}}/download/eula", DownloadEulaAsync);
        app.MapGet($"{RouteTemplate}/{{id}}/download/certificate", DownloadCertificateAsync);
        app.MapGet($"{RouteTemplate}/{{id}}/download/license", DownloadLicenseAsync);
        
        app.MapDelete(url, DeleteLicenseAsync);

        // PostAsync binds several form fields and files, so it is declared as taking multipart
        // form data.
        app.MapPost(RouteTemplate, PostAsync).Accepts<IFormFile>("multipart/form-data").DisableAntiforgery();
    }

    /// <summary>
    /// Returns the stored certificate's file name but never its password, together with whether
    /// signing mode is on and the organization named by the optional org-id query value.
    /// </summary>
    protected async Task<IResult> GetLicenseSettingsAsync([FromServices] ApiDbContext dbContext, HttpRequest httpRequest)
    {
        Velvimex.Licensing.Api.Models.Entities.Settings? certificateSetting =
            dbContext.Settings.SingleOrDefault(s => s.Name == "Certificate");

        string? organizationName = null;
        string? orgIdValue = httpRequest.Query["org-id"];
        // int.Parse throws on a non-numeric org-id; an absent org-id leaves both organization
        // fields null.
        int? organizationId = orgIdValue != null ? int.Parse(orgIdValue) : null;
        if (organizationId != null)
        {
            organizationName = (await dbContext.Organizations
                .Where(o => o.Id == organizationId)
                .Select(o => new { OrganizationName = o.Name })
                .SingleOrDefaultAsync())?.OrganizationName;
        }


        if (certificateSetting == null)
        {
            return Results.Ok(new
            {
                FileName = default(string),
                SignMode = this.licenseConfiguration.Value.LicenseData != null,
                OrganizationName = organizationName,
                OrganizationId = organizationId,
            });
        }

        // The setting JSON is written with camelCase naming, which is why the key read here is
        // "fileName".
        IDictionary<string, object>? result = JsonSerializer.Deserialize<IDictionary<string, object>>(certificateSetting.StringValue);
        return Results.Ok(new
        {
            FileName = result["fileName"].ToString(),
            SignMode = this.licenseConfiguration.Value.LicenseData != null,
            OrganizationName = organizationName,
            OrganizationId = organizationId,
        });
    }

    protected async Task<IResult> DeleteLicenseAsync([FromServices] ApiDbContext dbContext, [FromRoute] int id)
    {
        // Single throws when no license has this id; the stored procedure is then called with the
        // license's product id, not the license id.
        int productId = dbContext.Licenses.Where(l => l.Id == id).Select(l => new { l.ProductId }).Single().ProductId;
        NpgsqlParameter parameter = new NpgsqlParameter("@Id", productId);
        dbContext.Database
            .ExecuteSqlRaw("EXEC DeleteComponent @Id", parameter);
        return Results.Ok();
    }

    /// <summary>
    /// Builds and loads a fresh LicenseConfiguration instead of reading the injected one, and
    /// answers with a null body when the Licenses folder or License.zip does not exist.
    /// </summary>
    protected async Task<IResult> GetLicenseInfoAsync()
    {
        string baseDir = AppContext.BaseDirectory;
        string licenseDirectory = Path.Combine(baseDir, "Licenses");
        string zipFile = Path.Combine(licenseDirectory, "License.zip");

        if (!Directory.Exists(licenseDirectory) || !System.IO.File.Exists(zipFile))
        {
            return Results.Ok((LicenseData?)null);
        }

        LicenseConfiguration? configuration = new LicenseConfiguration();
        await configuration.LoadAsync(this.semaphore, this.httpClientFactory);

        return Results.Ok(configuration.LicenseData);
    }

    protected async Task<IResult> GetComponentByIdAsync([FromServices] ApiDbContext dbContext, [FromRoute] int id)
    {
        return Results.Ok(await this.GetComponentTreeAsync(dbContext, id));
    }

    protected async Task<IResult> GetAsync([FromRoute] int id, [FromServices] ApiDbContext dbContext)
    {
        Models.Entities.License? license = await dbContext.Licenses.Where(l => l.Id == id).FirstOrDefaultAsync();

        // Loads the component tree of the license's product through the base router.
        ComponentOutput? component = await this.GetComponentTreeAsync(dbContext, license.ProductId);
        LicenseOutput licenseOutput = new LicenseOutput(id, component,
            this.licenseConfiguration.Value.LicenseData != null &&
            this.licenseConfiguration.Value.LicenseData.ProductName == "Velvimex Licensing",
            license.Created, license.Expires, license.EulaFileName);
        return Results.Ok(licenseOutput);
    }

    /// <summary>
    /// Checks only that the zip contains the expected entry names; any exception from that check
    /// becomes a 400 response carrying its message.
    /// </summary>
    protected async Task<IResult> ApplyLicenseAsync(IFormFile license)
    {
        try
        {
            await this.VerifyLicenseFileAsync(license);
        }
        catch (Exception ex)
        {
            return Results.BadRequest(ex.Message);
        }
        string baseDir = AppContext.BaseDirectory;
        string licenseDirectory = Path.Combine(baseDir, "Licenses");
        if (!Directory.Exists(licenseDirectory))
        {
            Directory.CreateDirectory(licenseDirectory);
        }
        string filePath = Path.Combine(licenseDirectory, "License.zip");
        
        // The semaphore is held while FileMode.Create truncates and rewrites License.zip, so no
        // other holder of it sees a half-written file.
        await this.semaphore.WaitAsync();
        try
        {
            await using var stream = new FileStream(filePath, FileMode.Create);
            await license.CopyToAsync(stream);
            await stream.FlushAsync();
        }
        finally
        {
            this.semaphore.Release();
        }

        // Reloads the shared configuration after the lock is released, so later requests see the
        // newly applied license data.
        await this.licenseConfiguration.Value.LoadAsync(this.semaphore, this.httpClientFactory);
        return Results.Ok();
    }

    /// <summary>
    /// Constructing X509Certificate2 throws when the bytes are not a readable PKCS#12 file or the
    /// password does not open it; the certificate is disposed at once.
    /// </summary>
    private async Task VerifyCertificate(byte[] certificateData, string password)
    {
        using X509Certificate2 certificate = new X509Certificate2(certificateData, password);
    }

    /// <summary>
    /// Inserts or replaces the single Certificate setting with the uploaded PFX bytes and its
    /// protected password, after checking that the password opens the file.
    /// </summary>
    protected async Task<IResult> UploadLicenseSettingsAsync(
        IFormFile certificate,
        [FromForm]string password,
        [FromServices] ApiDbContext dbContext)
    {
        Velvimex.Licensing.Api.Models.Entities.Settings? certificateSetting =
            dbContext.Settings.SingleOrDefault(s => s.Name == "Certificate");

        // Remembered before the null-coalescing assignment, because it decides between Add and
        // Update below.
        var isNew = certificateSetting == null;
        certificateSetting = certificateSetting ?? new Velvimex.Licensing.Api.Models.Entities.Settings
        {
            Name = "Certificate",
            StringValue = JsonSerializer.Serialize(new
            {
                fileName = certificate.FileName,
                password = this.dataProtector.Protect(password)
            }, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase }),
            BytesValue = null
        };

        byte[] certData = new byte[certificate.Length];
        await using (var stream = certificate.OpenReadStream())
        {
            await stream.ReadAsync(certData, 0, certData.Length);
            certificateSetting.BytesValue = certData;
            // Rewritten for both new and existing rows, so the stored file name and protected
            // password always match this upload.
            certificateSetting.StringValue = JsonSerializer.Serialize(new
            {
                fileName = certificate.FileName,
                password = this.dataProtector.Protect(password)
            }, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
        }

        // Runs before SaveChangesAsync; if it throws, the request fails and nothing is saved.
        await this.VerifyCertificate(certificateSetting.BytesValue, password);

        
        if (isNew)
        {
            
            await dbContext.Settings.AddAsync(certificateSetting);
        }
        else
        {
            dbContext.Settings.Update(certificateSetting);
        }
        
        await dbContext.SaveChangesAsync();
        return Results.Ok();
    }

    /// <summary>
    /// Matches entries by Name, so an entry inside a subfolder also counts; opening a stream that
    /// is not a zip throws, which ApplyLicenseAsync also turns into a 400.
    /// </summary>
    private async Task VerifyLicenseFileAsync(IFormFile licenseFile)
    {
        using var archive = new ZipArchive(licenseFile.OpenReadStream(), ZipArchiveMode.Read);
        if (!archive.Entries.Any(z => z.Name == "License.json"))
        {
            throw new Exception("Invalid license file: License.json not found.");
        }
        if (!archive.Entries.Any(z => z.Name == "Signature"))
        {
            throw new Exception("Invalid license file: Signature not found.");
        }
    }

    protected async Task<IResult> PostAsync([FromForm] string productJson, IFormFile? eulaFile, IFormFile certificate,
        [FromForm] string? eulaFileName, [FromForm] DateTime expires, [FromForm] string? certificatePassword,  [FromServices]IRepositoryBase<License> repository,
        HttpRequest httpRequest, [FromServices] ApiDbContext dbContext)
    {
        string? orgId = httpRequest.Query["org-id"].FirstOrDefault();
        LicenseInput licenseInput = new LicenseInput
        {
            ProductInput = JsonSerializer.Deserialize<ComponentInput>(productJson, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase }),
            EulaFileName = eulaFileName,
            Expires = expires,
            OrganizationId = orgId != null ? int.Parse(orgId) : 0
        };
        Models.Entities.License license = (Models.Entities.License)licenseInput;
        if (eulaFile != null)
        {
            await using var memoryStream = new MemoryStream();
            await eulaFile.CopyToAsync(memoryStream);
            license.Eula = memoryStream.ToArray();
        }

        LicenseValue licenseValue = (LicenseValue)licenseInput;
        byte[]? certificateData = null;
        byte[]? signature = null;
        var certificateSetting = await dbContext.Settings.SingleOrDefaultAsync(s => s.Name == "Certificate");

        // On the first upload, the certificate from the form is added as the Certificate setting,
        // and certificateData and the form password stay set for signing below.
        if (certificateSetting == null)
        {
            certificateData = new byte[certificate.Length];
            await using (var stream = certificate.OpenReadStream())
            {
                await stream.ReadAsync(certificateData, 0, certificateData.Length);
            }

            dbContext.Settings.Add(new Velvimex.Licensing.Api.Models.Entities.Settings
            {
                Name = "Certificate",
                StringValue = JsonSerializer.Serialize(new
                {
                    fileName = certificate.FileName,
                    password = this.dataProtector.Protect(certificatePassword)
                }, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase }),
                BytesValue = certificateData
            });
        }

        if (this.licenseConfiguration.Value.LicenseData != null)
        {
            // Once a setting exists, its bytes and decrypted password replace whatever certificate
            // or password was posted with this request.
            if (certificateSetting != null)
            {
                certificateData = certificateSetting.BytesValue;
                certificatePassword = this.dataProtector.Unprotect(JsonSerializer
                    .Deserialize<IDictionary<string, object>>(certificateSetting.StringValue)["password"]
                    .ToString());
            }

            signature = await this.SignAsync(certificateData, certificatePassword, licenseValue, eulaFile);
        }
        else
        {
            // Without applied license data, the license is signed with a PFX embedded under the
            // assembly's name plus ".Certificates.Test.pfx".
            Assembly assembly = typeof(LicenseRouter).Assembly;
            using (Stream? resourceStream = assembly.GetManifestResourceStream($"{assembly.GetName().Name}.Certificates.Test.pfx"))
            using (StreamReader reader = new StreamReader(resourceStream))
            {
                certificateData = new byte[resourceStream.Length];
                await reader.BaseStream.ReadAsync(certificateData, 0, certificateData.Length);
            }

            signature = await this.SignAsync(certificateData, "test", licenseValue, eulaFile);
        }

        // The finished zip is kept on the entity, and the license is then added through the
        // repository.
        license.LicenseFile = await this.SaveLicenseAsync(licenseValue, eulaFile, eulaFileName, signature);
        await repository.AddAsync(license);
        return Results.Ok(license.Id);
    }

    /// <summary>
    /// Serializes the license with the same camelCase options as SignAsync, so License.json holds
    /// exactly the bytes that were signed.
    /// </summary>
    private async Task<byte[]> SaveLicenseAsync(LicenseValue licenseValue, IFormFile? eulaFile, string? eulaFileName, byte[] signature)
    {
        string licenseString = JsonSerializer.Serialize(licenseValue, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
        byte[] licenseData = Encoding.UTF8.GetBytes(licenseString);
        // The archive must be disposed before ToArray, because disposing writes the zip's central
        // directory; reading the stream inside the inner using would return an incomplete zip.
        using (MemoryStream zipToOpen = new MemoryStream())
        {
            using (var archive = new ZipArchive(zipToOpen, ZipArchiveMode.Update))
            {
                var licenseEntry = archive.CreateEntry("License.json");
                using (var writer = new StreamWriter(licenseEntry.Open()))
                {
                    // Writes raw bytes through BaseStream, so the StreamWriter's encoding is never
                    // applied.
                    await writer.BaseStream.WriteAsync(licenseData, 0, licenseData.Length);
                }

                if (eulaFile != null)
                {
                    // The EULA entry is named "Eula" without an extension, whatever the uploaded
                    // file was called.
                    var eulaEntry = archive.CreateEntry("Eula");
                    using (var writer = new StreamWriter(eulaEntry.Open()))
                    {
                        byte[] eulaData = new byte[eulaFile.Length];
                        await using (var eulaStream = eulaFile.OpenReadStream())
                        {
                            await eulaStream.ReadAsync(eulaData, 0, eulaData.Length);
                        }

                        await writer.BaseStream.WriteAsync(eulaData, 0, eulaData.Length);
                    }
                }

                var signatureEntry = archive.CreateEntry("Signature");
                using (var writer = new StreamWriter(signatureEntry.Open()))
                {
                    await writer.BaseStream.WriteAsync(signature, 0, signature.Length);
                }
            }

            return zipToOpen.ToArray();
        }
    }

    /// <summary>
    /// Signs the license JSON bytes followed directly by the EULA bytes. For example, 300 JSON
    /// bytes and a 1000-byte EULA give a 1300-byte buffer with the EULA starting at offset 300.
    /// </summary>
    private async Task<byte[]> SignAsync(byte[]? pfx, string? password, LicenseValue licenseValue, IFormFile? eulaFile)
    {
        string licenseString = JsonSerializer.Serialize(licenseValue, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
        byte[] licenseValueData = Encoding.UTF8.GetBytes(licenseString);
        byte[]? eulaData = eulaFile != null ? new byte[eulaFile.Length] : null;
        // With no EULA, the JSON byte array itself is signed without copying.
        byte[] data = eulaFile != null
                ? new byte[licenseValueData.Length + (eulaData?.Length ?? 0)]
                : licenseValueData;
        if (eulaFile != null)
        {
            licenseValueData.AsSpan().CopyTo(data.AsSpan());
            await using var memoryStream = new MemoryStream();
            await eulaFile.CopyToAsync(memoryStream);
            memoryStream.ToArray().AsSpan().CopyTo(data.AsSpan(licenseValueData.Length));
        }

        using X509Certificate2 certificate = new X509Certificate2(pfx, password);
        using RSA? privateKey = certificate.GetRSAPrivateKey();
        // Signs with PKCS#1 v1.5 padding over a SHA-256 hash, so a verifier must rebuild the same
        // byte concatenation and use the same settings.
        return privateKey.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    public async Task<IResult> DownloadEulaAsync([FromRoute] int id,
        [FromServices] ApiDbContext dbContext)
    {
        var eulaInfo = await dbContext.Licenses.Where(l => l.Id == id).Select(l => new
        {
            l.Eula,
            l.EulaFileName
        }).FirstOrDefaultAsync();

        // Extensions are lower-cased before matching, so ".PDF" also maps to application/pdf; any
        // other extension is served as text/plain.
        string mimeType = "text/plain";

        switch (Path.GetExtension(eulaInfo.EulaFileName).ToLower())
        {
            case ".pdf":
                mimeType = "application/pdf";
                break;
            case ".doc":
                mimeType = "application/msword";
                break;
            case ".docx":
                mimeType = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
                break;
            case ".rtf":
                mimeType = "application/rtf";
                break;
        }

        return Results.File(eulaInfo.Eula, mimeType, eulaInfo.EulaFileName);
    }


    public async Task<IResult> DownloadCertificateAsync([FromServices] ApiDbContext dbContext)
    {
        // SingleAsync throws when no Certificate setting has been stored yet.
        var certificateSetting = await dbContext.Settings.Where(s => s.Name == "Certificate").Select(s => new
        {
            s.BytesValue,
            s.StringValue
        }).SingleAsync();

        IDictionary<string, object>? certificateInfo = JsonSerializer.Deserialize<IDictionary<string, object>>(certificateSetting.StringValue);

        // The download name is the original file name saved in the setting's JSON.
        return Results.File(certificateSetting.BytesValue, "application/x-pkcs12", certificateInfo["fileName"].ToString());
    }

    public async Task<IResult> DownloadLicenseAsync([FromRoute] int id,
        [FromServices] ApiDbContext dbContext)
    {
        // Returns the zip built when the license was created; for id 7 the file is named
        // License7.zip.
        byte[] license = await dbContext.Licenses.Where(l => l.Id == id).Select(l => l.LicenseFile).FirstOrDefaultAsync();

        return Results.File(license, Application.Zip, $"License{id}.zip");
    }

    public async Task<IResult> SearchLicenseAsync(HttpRequest request, [FromServices] IReadRepositoryBase<Models.Entities.License> repository)
    {
        // Filters come from the request query through LicenseSpecification and are run by the base
        // router's GetAllAsync.
        var spec = new LicenseSpecification(request);
        var data = await this.GetAllAsync(repository, spec);
        return Results.Ok(data);
    }

    protected async Task<IResult> GetLicenseCountAsync([FromServices] IReadRepositoryBase<Models.Entities.License> repository, HttpRequest request)
    {
        // Builds the same specification as SearchLicenseAsync, so the count reflects the same
        // query filters.
        var spec = new LicenseSpecification(request);
        var data = await this.CountAsync(repository, spec);
        return Results.Ok(data);
    }
}
