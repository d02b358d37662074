using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Velvimex.Licensing.Api.Data;
using Velvimex.Licensing.Api.RouterClasses;

namespace Velvimex.Licensing.Tests;

/// <summary>
/// The back end as its Program.cs joins it, on a new PostgreSQL database of its own, asking the
/// licence-server stand-in, which runs on a free port of this machine.
/// </summary>
public class ApiFixture : IDisposable
{
    private readonly WebApplicationFactory<RouterBase> factory;

    public HttpClient Client { get; }

    public ApiFixture()
    {
        // Npgsql reads this switch once, when it first loads: set here as Program.cs sets it.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        using (var connection = new NpgsqlConnection("Host=127.0.0.1;Database=postgres;Username=postgres;Password=postgres"))
        {
            connection.Open();
            // WITH (FORCE) ends other sessions on the database first, so open connections do not
            // block the drop.
            new NpgsqlCommand("DROP DATABASE IF EXISTS velvimex_tests WITH (FORCE)", connection).ExecuteNonQuery();
        }

        var licenses = Path.Combine(AppContext.BaseDirectory, "Licenses");
        if (Directory.Exists(licenses))
        {
            Directory.Delete(licenses, recursive: true);
        }

        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var licenseServer = Assembly.Load("LicenseServer").EntryPoint!;
        // The entry point blocks in app.Run, so it gets its own thread, marked as background so
        // that it does not keep the test process alive.
        new Thread(() => licenseServer.Invoke(null, [new[] { "--urls", $"http://127.0.0.1:{port}" }])) { IsBackground = true }.Start();
        for (var tries = 0; tries < 100 && !Listening(port); tries++)
        {
            Thread.Sleep(100);
        }

        factory = new WebApplicationFactory<RouterBase>().WithWebHostBuilder(builder => builder
            .UseSetting("ConnectionStrings:Default", "Host=127.0.0.1;Database=velvimex_tests;Username=postgres;Password=postgres")
            .UseSetting("LicenseServer", $"http://127.0.0.1:{port}/")
            .ConfigureServices(services => services.Configure<TestServerOptions>(options => options.PreserveExecutionContext = true)));
        Client = factory.CreateClient();
    }

    private static bool Listening(int port)
    {
        try
        {
            using var client = new TcpClient("127.0.0.1", port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    public T Db<T>(Func<ApiDbContext, T> query)
    {
        // Each call gets a new scope and context, so no entities loaded by one call are carried
        // into the next.
        using var scope = factory.Services.CreateScope();
        return query(scope.ServiceProvider.GetRequiredService<ApiDbContext>());
    }

    public Task<HttpResponseMessage> SendJsonAsync(HttpMethod method, string url, string json) =>
        Client.SendAsync(new HttpRequestMessage(method, url) { Content = new StringContent(json, Encoding.UTF8, "application/json") });

    public async Task<int> PostJsonAsync(string url, string json)
    {
        var response = await SendJsonAsync(HttpMethod.Post, url, json);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<int>();
    }

    public async Task PatchAsync(string url, string json) => (await SendJsonAsync(HttpMethod.Patch, url, json)).EnsureSuccessStatusCode();

    public async Task<JsonNode> GetAsync(string url) => JsonNode.Parse(await Client.GetStringAsync(url));

    public void Dispose() => factory.Dispose();
}

[CollectionDefinition("api")]
public class ApiCollection : ICollectionFixture<ApiFixture>;
