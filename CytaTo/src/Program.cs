/*
 * Starts the web service. Configuration comes from the app-settings JSON and then from environment
 * variables, logging from the Serilog configuration, and the process can run as a Windows service.
 * A fixed-window limiter policy named TenRequestsPerMinute allows ten requests a minute and
 * answers 429 beyond that for endpoints that name it. AgileDbContext uses PostgreSQL when
 * DatabaseProvider is exactly PostgreSQL, and SQL Server otherwise.
 */
using CytaTo;
using DataAccess;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Serilog;

var builder = WebApplication.CreateBuilder(args);

// The settings that AppSettingsService writes; environment variables still win over them.
builder.Configuration.AddJsonFile(Generic.GetAppSettingsPath(), optional: false, reloadOnChange: true);
builder.Configuration.AddEnvironmentVariables();

builder.Host.UseSerilog((context, services, configuration) => configuration.ReadFrom.Configuration(context.Configuration));
builder.Host.UseWindowsService(options => options.ServiceName = Generic.SERVICE_NAME);

builder.Services.AddControllers();
builder.Services.AddHttpClient();
builder.Services.AddRateLimiter(options =>
{
    options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    options.AddFixedWindowLimiter("TenRequestsPerMinute", limiter =>
    {
        limiter.PermitLimit = 10;
        limiter.Window = TimeSpan.FromMinutes(1);
    });
});

builder.Services.AddDbContext<AgileDbContext>((services, options) =>
{
    // Read from the service provider each time a context is built, so a connection string supplied
    // later, such as the tests' in-memory one, is the one used.
    var config = services.GetRequiredService<IConfiguration>();
    var connectionString = config.GetConnectionString(Generic.SUB_SECTION_DEFAULT_CONNECTION);

    if (config["DatabaseProvider"] == "PostgreSQL")
        options.UseNpgsql(connectionString);
    else
        options.UseSqlServer(connectionString);
});

var app = builder.Build();

app.UseRateLimiter();
app.MapControllers();

app.Run();
