/*
 * Starts the licensing back end. It registers the database context, the generic repositories, the
 * licence-server HTTP client and a shared one-slot semaphore. It then creates the database and
 * runs the stored procedure script, loads the licence once, and maps each router's endpoints. The
 * database step and the licence load both finish before app.Run, so no request arrives ahead of
 * them.
 */
using Ardalis.Specification;
using Ardalis.Specification.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Stubs;
using Velvimex.Licensing.Api.Data;
using Velvimex.Licensing.Api.LicenseInfo;
using Velvimex.Licensing.Api.RouterClasses;

// Dates are stored as given, whatever their Kind, as SQL Server's datetime2 does.
AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddDbContext<ApiDbContext>(options => options
    .UseNpgsql(builder.Configuration.GetConnectionString("Default"))
    .UseQueryTrackingBehavior(QueryTrackingBehavior.NoTracking)
    .AddInterceptors(new SqlServerExecInterceptor()));
// Lets the generic repositories, which ask for a plain DbContext, receive the scoped ApiDbContext.
builder.Services.AddScoped<DbContext>(services => services.GetRequiredService<ApiDbContext>());
builder.Services.AddScoped(typeof(IReadRepositoryBase<>), typeof(RepositoryBase<>));
builder.Services.AddScoped(typeof(IRepositoryBase<>), typeof(RepositoryBase<>));
builder.Services.AddHttpClient(nameof(LicenseConfiguration), client => client.BaseAddress = new Uri(builder.Configuration["LicenseServer"]));
builder.Services.AddDataProtection();
builder.Services.AddHttpContextAccessor();
// The one-slot semaphore is handed to LicenseConfiguration.LoadAsync, so two licence loads never
// run at the same time.
builder.Services.AddSingleton(new SemaphoreSlim(1, 1));
builder.Services.AddOptions<LicenseConfiguration>();

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    var database = scope.ServiceProvider.GetRequiredService<ApiDbContext>().Database;
    database.EnsureCreated();
    // The script runs on every start, after EnsureCreated, which does nothing when the database
    // already exists.
    database.ExecuteSqlRaw(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "StoredProcedures.sql")));
}

await app.Services.GetRequiredService<IOptions<LicenseConfiguration>>().Value
    .LoadAsync(app.Services.GetRequiredService<SemaphoreSlim>(), app.Services.GetRequiredService<IHttpClientFactory>());

RouterBase[] routers =
[
    ActivatorUtilities.CreateInstance<ComponentRouter>(app.Services),
    ActivatorUtilities.CreateInstance<LicenseRouter>(app.Services),
    new OrganizationRouter(),
    new ProductRouter(),
    new EulaRouter()
];
foreach (var router in routers)
{
    router.AddRoutes(app);
}

app.Run();
