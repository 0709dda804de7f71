/*
 * Tests the request filter, the reader-writer lock and the settings writer. XAuthorizeTests sends
 * bad Authorization headers to a route and expects 401, then runs XAuthorizeAttribute directly on
 * a hand-built filter context to check a refused role and the identity it sets.
 * ReaderWriterLockSlimExTests checks the results of the try-enter calls on a single thread.
 * AppSettingsServiceTests rewrites the real settings file and restores it in finally.
 */
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Shared;

namespace CytaTo.Tests;

public class XAuthorizeTests(ApiFixture api) : IClassFixture<ApiFixture>
{
    private async Task<HttpStatusCode> GetUsersAsync(string? authorization)
    {
        var client = api.Factory.CreateClient();
        if (authorization != null)
            client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", authorization);
        return (await client.GetAsync("api/v1/AppUsers")).StatusCode;
    }

    [Fact]
    public async Task RefusesAMissingMalformedForgedOrExpiredToken()
    {
        // Shaped and encrypted like a real access token but expired a minute ago, so only the
        // expiry check can refuse it.
        string expired = ApiFixture.Encrypt(Support.Serialize(new AuthenticationToken(1, "admin", true, DateTimeOffset.UtcNow.AddMinutes(-1), null)));

        Assert.Equal(HttpStatusCode.Unauthorized, await GetUsersAsync(null));
        // A bare Bearer, a token with a space in it, 48 zero bytes as base64 that were never
        // encrypted, and the expired token all give 401, as does no header at all.
        Assert.Equal(HttpStatusCode.Unauthorized, await GetUsersAsync("Bearer"));
        Assert.Equal(HttpStatusCode.Unauthorized, await GetUsersAsync("Bearer abc def"));
        Assert.Equal(HttpStatusCode.Unauthorized, await GetUsersAsync("Bearer " + Convert.ToBase64String(new byte[48])));
        Assert.Equal(HttpStatusCode.Unauthorized, await GetUsersAsync("Bearer " + expired));
    }

    [Fact]
    public async Task AdminRoleIsNeededForAnAdminRouteAndGivesTheUsersIdentity()
    {
        AuthorizationFilterContext Authorize(string role, bool isSysAdmin)
        {
            var http = new DefaultHttpContext();
            // Both cases get their token from Generic.GenerateAuthenticationToken, so only the
            // admin flag differs between them.
            http.Request.Headers.Authorization = "Bearer " + Generic.GenerateAuthenticationToken(new DataAccess.AppUser { Id = 7, UserId = "kim", IsSysAdmin = isSysAdmin });
            var context = new AuthorizationFilterContext(new ActionContext(http, new RouteData(), new ActionDescriptor()), []);
            // A refusal sets context.Result; success leaves it null and sets HttpContext.User,
            // which the asserts below read.
            new XAuthorizeAttribute(role).OnAuthorization(context);
            return context;
        }

        var user = Authorize("admin", isSysAdmin: false);
        // Executing the refusal writes its status to the response, and the 403 is read back from
        // there.
        await user.Result!.ExecuteResultAsync(user);
        Assert.Equal(StatusCodes.Status403Forbidden, user.HttpContext.Response.StatusCode);

        // With the role list manager,admin, a user who holds admin is let through.
        var admin = Authorize("manager,admin", isSysAdmin: true);
        Assert.Null(admin.Result);
        // GetId reads back the id 7 that was put into the token.
        Assert.Equal(7, admin.HttpContext.User.GetId());
        Assert.True(admin.HttpContext.User.IsInRole("admin"));
    }
}

public class ReaderWriterLockSlimExTests
{
    [Fact]
    public void ReadersShareAndAWriterIsAlone()
    {
        var rw = new ReaderWriterLockSlimEx();

        // Two read locks are held at once, and a write attempt fails while they are held; each
        // exit matches an enter.
        Assert.True(rw.TryEnterReadLock());
        Assert.True(rw.TryEnterReadLock());
        Assert.False(rw.TryEnterWriteLock());
        rw.ExitReadLock();
        rw.ExitReadLock();

        // Once the readers leave, a writer gets in and then keeps out both a reader and a second
        // writer, even on the same thread, so the lock does not recurse.
        Assert.True(rw.TryEnterWriteLock());
        Assert.False(rw.TryEnterReadLock());
        Assert.False(rw.TryEnterWriteLock());
        rw.ExitWriteLock();

        // Exiting a lock that is not held throws SynchronizationLockException for either kind.
        Assert.Throws<SynchronizationLockException>(rw.ExitWriteLock);
        Assert.Throws<SynchronizationLockException>(rw.ExitReadLock);
    }
}

public class AppSettingsServiceTests
{
    [Fact]
    public void UpdatesKeysWithinTheirSectionAndSaves()
    {
        string path = Generic.GetAppSettingsPath();
        // Generic.GetAppSettingsPath is the same file that Program loads, so its text is kept and
        // written back in finally.
        string original = File.ReadAllText(path);
        try
        {
            // Starts from a known file: one section with two keys, plus a top-level string.
            File.WriteAllText(path, """{ "ConnectionStrings": { "DefaultConnection": "", "Other": "kept" }, "ImageDirectory": "old" }""");
            using (var settings = new AppSettingsService())
            {
                // Three arguments update or add a key inside a section and leave Other alone; two
                // arguments set a top-level key; a non-string value such as the WriteTo array is
                // written as JSON and creates the Serilog section.
                settings.UpdateAppSetting("ConnectionStrings", "DefaultConnection", "Server=db");
                settings.UpdateAppSetting("ConnectionStrings", "Second", "added");
                settings.UpdateAppSetting("ImageDirectory", "images");
                settings.UpdateAppSetting("Serilog", "WriteTo", new[] { new WriteToEntry { Name = "File" } });
                // Save runs inside the using block, before disposal, and the asserts then read the
                // file fresh from disk.
                settings.Save();
            }

            var saved = JsonDocument.Parse(File.ReadAllText(path)).RootElement;
            Assert.Equal("Server=db", saved.GetProperty("ConnectionStrings").GetProperty("DefaultConnection").GetString());
            Assert.Equal("kept", saved.GetProperty("ConnectionStrings").GetProperty("Other").GetString());
            Assert.Equal("added", saved.GetProperty("ConnectionStrings").GetProperty("Second").GetString());
            Assert.Equal("images", saved.GetProperty("ImageDirectory").GetString());
            Assert.Equal("File", saved.GetProperty("Serilog").GetProperty("WriteTo")[0].GetProperty("Name").GetString());
        }
        finally
        {
            // Writes the original text back even when an assert fails.
            File.WriteAllText(path, original);
        }
    }
}
