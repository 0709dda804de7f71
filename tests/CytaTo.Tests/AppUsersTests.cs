/*
 * Runs the AppUsers routes end to end on the fixture's program and database. The tests in the
 * class share one database, so each adds users under its own login ids and puts the
 * administrator's password back when it changes it. In these runs any change that would enable a
 * user other than the administrator is refused with 402 Payment Required. The tests check those
 * refusals as well as the work that goes through without one.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.IdentityModel.Tokens;
using Shared;

namespace CytaTo.Tests;

public class AppUsersTests(ApiFixture api) : IClassFixture<ApiFixture>
{
    [Fact]
    public async Task LoginAnswersAPacketOnlyForTheAdministratorWithItsPassword()
    {
        var client = api.Factory.CreateClient();
        await api.AddUserAsync("bob");

        // ADMIN finds admin, so the login id is matched regardless of case.
        var response = await client.PostPacketAsync("api/v1/AppUsers/Login", new AuthorizationToken { UserId = "ADMIN", Password = "admin" });
        var packet = await response.Content.ReadFromJsonAsync<AuthenticationPacket>();
        // The id and admin flag are compared as one tuple, so a mismatch shows both values.
        Assert.Equal((1L, true), (packet!.Id, packet.IsAdmin));
        Assert.NotEmpty(packet.AccessToken);

        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostPacketAsync("api/v1/AppUsers/Login", new AuthorizationToken { UserId = "admin", Password = "wrong" })).StatusCode);
        // A wrong password is 401, while bob's correct login is 402, so an enabled user other than
        // the administrator is refused at login.
        Assert.Equal(HttpStatusCode.PaymentRequired, (await client.PostPacketAsync("api/v1/AppUsers/Login", new AuthorizationToken { UserId = "bob", Password = "secret" })).StatusCode);
    }

    [Fact]
    public async Task ListsFindAndExtendUsers()
    {
        var client = await api.AdminAsync();
        int department = Convert.ToInt32(await api.SqlAsync("""INSERT INTO "Department" ("Name") VALUES ('Support') RETURNING "Id" """));
        long carol = await api.AddUserAsync("carol", manager: 1, department: department);
        await api.AddUserAsync("dave", isEnabled: false, department: department);

        // With no filter, disabled users are left out, so dave is missing.
        var all = (await client.GetFromJsonAsync<List<User>>("api/v1/AppUsers"))!.Select(x => x.UserId).ToList();
        Assert.Contains("carol", all);
        Assert.DoesNotContain("dave", all);
        var inDepartment = await client.GetFromJsonAsync<List<User>>($"api/v1/AppUsers?idDepartment={department}&showDisabled=1");
        // showDisabled=1 brings dave back, and idDepartment narrows the list to the two users
        // added here; Order makes the check independent of the reply's order.
        Assert.Equal(["carol", "dave"], inDepartment!.Select(x => x.UserId).Order());

        var extended = await client.GetFromJsonAsync<List<UserExtended>>($"api/v1/AppUsers/GetUserExtendedListByDepartment?idDepartment={department}");
        // Only carol comes back, so disabled dave is left out when showDisabled is not given.
        var user = Assert.Single(extended!);
        // ManagerName is the manager's FullName, Administrator for id 1.
        Assert.Equal((carol, 1L, "Administrator", department), (user.Id, user.IdManager, user.ManagerName, user.IdDepartment));

        var found = await client.GetFromJsonAsync<List<User>>("api/v1/AppUsers/GetByName?name=dave&showDisabled=1");
        // Name carries FullName, which AddUserAsync sets to User followed by the login id.
        Assert.Equal("User dave", Assert.Single(found!).Name);
        Assert.Empty((await client.GetFromJsonAsync<List<User>>("api/v1/AppUsers/GetByName?name=dave"))!);
    }

    [Fact]
    public async Task CreatingAUserNeedsALicence()
    {
        var client = await api.AdminAsync();

        // Creating an enabled user is refused with 402.
        var response = await client.PostPacketAsync("api/v1/AppUsers", new UserExtended { UserId = "erin", Name = "Erin", Password = "pw", IsEnabled = true });

        Assert.Equal(HttpStatusCode.PaymentRequired, response.StatusCode);
        // count(*) is bigint in PostgreSQL, so the expected value is 0L to match the boxed long.
        Assert.Equal(0L, await api.SqlAsync("""SELECT count(*) FROM "AppUser" WHERE "UserId" = 'erin'"""));
    }

    [Fact]
    public async Task UpdateSetsTheUserAndDisablingDropsItsRefreshToken()
    {
        var client = await api.AdminAsync();
        long frank = await api.AddUserAsync("frank");
        // IsEnabled is left at false, so this first update also disables frank.
        var update = new UserExtended { Id = frank, UserId = "frank", Name = "Frank F", IdManager = 1, Password = "new", StartDate = new DateOnly(2026, 1, 5) };

        Assert.Equal(HttpStatusCode.OK, (await client.PostPacketAsync("api/v1/AppUsers/Update", update)).StatusCode);
        // concat_ws joins the columns: the full name, manager 1, the hash of new, the date and f
        // for the false flag. concat_ws skips NULLs, so coalesce turns a cleared token into the
        // empty last field after the final bar.
        Assert.Equal($"Frank F|1|{Support.GetHash("new")}|2026-01-05|f|",
            await api.SqlAsync($"""SELECT concat_ws('|', "FullName", "IdAppUserManager", "PasswordHash", "StartDate", "IsEnabled", coalesce("RefreshToken", '')) FROM "AppUser" WHERE "Id" = {frank}"""));

        update.IsEnabled = true;
        Assert.Equal(HttpStatusCode.PaymentRequired, (await client.PostPacketAsync("api/v1/AppUsers/Update", update)).StatusCode);
        update.Id = 999;
        // IsEnabled is still true here, yet the answer is 404 rather than 402, so the id is looked
        // up before the licence matters.
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostPacketAsync("api/v1/AppUsers/Update", update)).StatusCode);
    }

    [Fact]
    public async Task DeleteRemovesAUserThatNothingReferences()
    {
        var client = await api.AdminAsync();
        long manager = await api.AddUserAsync("grace");
        long managed = await api.AddUserAsync("heidi", manager: manager);

        // grace manages heidi, so deleting grace is 409; heidi can be deleted, a second delete
        // finds nothing, and the count shows that only grace remains.
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostPacketAsync("api/v1/AppUsers/Delete", manager)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PostPacketAsync("api/v1/AppUsers/Delete", managed)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostPacketAsync("api/v1/AppUsers/Delete", managed)).StatusCode);
        Assert.Equal(1L, await api.SqlAsync($"""SELECT count(*) FROM "AppUser" WHERE "Id" IN ({manager}, {managed})"""));
    }

    [Fact]
    public async Task UpdatePasswordLogsInWithTheNewOne()
    {
        var client = await api.AdminAsync();

        // A wrong current password is answered with status 418.
        Assert.Equal((HttpStatusCode)418, (await client.PostPacketAsync("api/v1/AppUsers/UpdatePassword", new ChangePasswordToken { OldPassword = "wrong", NewPassword = "x" })).StatusCode);
        var response = await client.PostPacketAsync("api/v1/AppUsers/UpdatePassword", new ChangePasswordToken { OldPassword = "admin", NewPassword = "changed" });
        // Success answers a fresh packet for the same user, id 1.
        Assert.Equal(1L, (await response.Content.ReadFromJsonAsync<AuthenticationPacket>())!.Id);

        var again = await api.AdminAsync("changed");
        // Puts the password back to admin so the other tests in the class can still log in with
        // it.
        Assert.Equal(HttpStatusCode.OK, (await again.PostPacketAsync("api/v1/AppUsers/UpdatePassword", new ChangePasswordToken { OldPassword = "changed", NewPassword = "admin" })).StatusCode);
    }

    [Fact]
    public async Task RefreshGivesANewTokenOnceAndNotAfterLogout()
    {
        var client = await api.AdminAsync();
        string first = client.DefaultRequestHeaders.Authorization!.Parameter!;

        // The token is Base64url-encoded so that characters such as + and / pass through the query
        // string unchanged.
        var refreshed = await client.GetFromJsonAsync<AuthenticationPacket>("api/v1/AppUsers/RequestAccessToken?accessToken=" + Base64UrlEncoder.Encode(first));
        Assert.NotEqual(first, refreshed!.AccessToken);
        var reused = await client.GetAsync("api/v1/AppUsers/RequestAccessToken?accessToken=" + Base64UrlEncoder.Encode(first));
        // The refresh spends the first token, so reusing it is 400.
        Assert.Equal(HttpStatusCode.BadRequest, reused.StatusCode);

        // The client's header still carries the first token, which still authorises Logout; after
        // it, even the refreshed token cannot be exchanged.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("api/v1/AppUsers/Logout", null)).StatusCode);
        var afterLogout = await client.GetAsync("api/v1/AppUsers/RequestAccessToken?accessToken=" + Base64UrlEncoder.Encode(refreshed.AccessToken));
        Assert.Equal(HttpStatusCode.BadRequest, afterLogout.StatusCode);
    }

    [Fact]
    public async Task RevokingRefreshTokensRunsOnSqlServerOnly()
    {
        var client = await api.AdminAsync();

        Assert.Equal(HttpStatusCode.InternalServerError, (await client.PostPacketAsync("api/v1/AppUsers/RevokeRefreshToken", 1L)).StatusCode);
        Assert.Equal(HttpStatusCode.InternalServerError, (await client.PostAsync("api/v1/AppUsers/RevokeAllRefreshTokens", null)).StatusCode);
        // On this PostgreSQL database both revoke routes fail with 500, and the admin's refresh
        // token is still set afterwards.
        Assert.NotNull(await api.SqlAsync("""SELECT "RefreshToken" FROM "AppUser" WHERE "Id" = 1"""));
    }
}
