/*
 * Gives each test class its own PostgreSQL database and a copy of the program running on it. The
 * constructor only builds the connection string and the factory. InitializeAsync creates the
 * database over the server connection and loads schema.sql, and DisposeAsync disposes the factory,
 * clears the Npgsql pools and drops the database. Helpers add users through SQL, build doubly
 * encrypted request packets with NativeCalls.EncryptServerSym, and log in as the administrator to
 * get a client with a bearer header. The assembly attribute runs all tests one at a time;
 * AppSettingsServiceTests also rewrites the shared settings file while it runs.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Npgsql;
using SecurityModels;
using Shared;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CytaTo.Tests;

/// <summary>
/// For each test class: a fresh PostgreSQL database loaded from stubs/postgres/schema.sql, and the program started on it
/// through Program, with the licence stand-in that run.sh starts.
/// </summary>
public class ApiFixture : IAsyncLifetime
{
    /// <summary>
    /// The server-level connection string, used as is to create and drop the database and as the
    /// base for ConnectionString.
    /// </summary>
    private readonly string server = Environment.GetEnvironmentVariable("ConnectionStrings__DefaultConnection")!;
    /// <summary>
    /// A GUID in N format is 32 lower-case hex digits with no dashes, so the name works as an
    /// unquoted identifier in CREATE DATABASE and DROP DATABASE.
    /// </summary>
    private readonly string database = "cytato_test_" + Guid.NewGuid().ToString("N");

    public string ConnectionString { get; }
    /// <summary>
    /// Created when the fixture is built and passed to the program as UpdatesDirectory.
    /// </summary>
    public string UpdatesDirectory { get; } = Directory.CreateTempSubdirectory().FullName;
    public WebApplicationFactory<Program> Factory { get; }

    public ApiFixture()
    {
        ConnectionString = new NpgsqlConnectionStringBuilder(server) { Database = database }.ConnectionString;
        Factory = WithConnection(ConnectionString);
    }

    /// <summary>
    /// Public so a test can start the program against another connection string while keeping the
    /// same updates directory.
    /// </summary>
    public WebApplicationFactory<Program> WithConnection(string connectionString)
    {
        return new WebApplicationFactory<Program>().WithWebHostBuilder(builder => builder.ConfigureAppConfiguration((_, config) =>
            config.AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["ConnectionStrings:DefaultConnection"] = connectionString,
                ["UpdatesDirectory"] = UpdatesDirectory
            })));
    }

    public virtual async Task InitializeAsync()
    {
        // This runs on the server connection because the test database does not exist yet;
        // schema.sql is then loaded into it from the test output directory.
        await SqlAsync($"CREATE DATABASE {database}", server);
        await SqlAsync(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")));
    }

    public async Task DisposeAsync()
    {
        Factory.Dispose();
        // Pooled connections still point at the test database; clearing them, and WITH (FORCE)
        // ending any that remain, lets DROP DATABASE proceed.
        NpgsqlConnection.ClearAllPools();
        await SqlAsync($"DROP DATABASE {database} WITH (FORCE)", server);
    }

    /// <summary>
    /// Runs a statement or a script and returns the first column of the first row, or null when no
    /// row comes back; it defaults to the test database.
    /// </summary>
    public async Task<object?> SqlAsync(string sql, string? connectionString = null)
    {
        await using var cnn = new NpgsqlConnection(connectionString ?? ConnectionString);
        await cnn.OpenAsync();
        await using var cmd = new NpgsqlCommand(sql, cnn);
        return await cmd.ExecuteScalarAsync();
    }

    /// <summary>A user other than the administrator, added as the task part's data would be; returns its id.</summary>
    public async Task<long> AddUserAsync(string userId, bool isEnabled = true, long? manager = null, int? department = null)
    {
        // Every added user has the password secret and the refresh token token, which the Update
        // test expects to see cleared. For example, isEnabled false is written as False, and a
        // null manager is written as NULL; RETURNING gives the new id as a boxed long.
        return (long)(await SqlAsync($"""
            INSERT INTO "AppUser" ("UserId", "FullName", "PasswordHash", "IsEnabled", "IsSysAdmin", "IdAppUserManager", "IdDepartment", "RefreshToken")
            VALUES ('{userId}', 'User {userId}', '{Support.GetHash("secret")}', {isEnabled}, false, {manager?.ToString() ?? "NULL"}, {department?.ToString() ?? "NULL"}, 'token') RETURNING "Id"
            """))!;
    }

    /// <summary>
    /// Copies the text to unmanaged UTF-8, encrypts it through the native call and reads the answer
    /// back as a string.
    /// </summary>
    public static string Encrypt(string text) => NativeCalls.EncryptServerSym(text.GetPointer()).GetString()!;

    /// <summary>A packet as a client makes it: a string as it is, any other value as its JSON, encrypted twice.</summary>
    public static SecuredDataPacket Packet(object value) => new(Encrypt(Encrypt(value as string ?? Support.Serialize(value))), null);

    public async Task<HttpClient> AdminAsync(string password = "admin")
    {
        // Logs in through the login route and puts the returned access token in the client's
        // bearer header for every later request.
        var client = Factory.CreateClient();
        var login = await client.PostPacketAsync("api/v1/AppUsers/Login", new AuthorizationToken { UserId = "admin", Password = password });
        var packet = await login.Content.ReadFromJsonAsync<AuthenticationPacket>();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", packet!.AccessToken);
        return client;
    }

    /// <summary>The administrator logged in while its admin flag is off: a user without the admin role.</summary>
    public async Task<HttpClient> UserAsync()
    {
        // finally sets the admin flag back even if login throws, so later tests still find an
        // administrator.
        await SqlAsync("""UPDATE "AppUser" SET "IsSysAdmin" = false WHERE "Id" = 1""");
        try
        {
            return await AdminAsync();
        }
        finally
        {
            await SqlAsync("""UPDATE "AppUser" SET "IsSysAdmin" = true WHERE "Id" = 1""");
        }
    }
}

public static class ClientExtensions
{
    public static Task<HttpResponseMessage> PostPacketAsync(this HttpClient client, string url, object value)
    {
        // Wraps the value with ApiFixture.Packet and posts the packet as JSON, the form these
        // routes read.
        return client.PostAsJsonAsync(url, ApiFixture.Packet(value));
    }
}
