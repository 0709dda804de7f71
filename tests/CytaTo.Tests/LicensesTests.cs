/*
 * Checks the licence endpoints as an administrator. Reading the licence shows no key and no users.
 * Activation and deactivation both return Forbidden, with the licence server's refusal text passed
 * through unchanged.
 */
using System.Net;
using System.Net.Http.Json;
using Shared;

namespace CytaTo.Tests;

public class LicensesTests(ApiFixture api) : IClassFixture<ApiFixture>
{
    /// <summary>
    /// The exact response body expected from both Activate and Deactivate, because the server
    /// forwards the licence server's message as it is.
    /// </summary>
    private const string Refusal = "This licence server is a stand-in: it accepts no licence";

    [Fact]
    public async Task GetLicenseShowsNoLicence()
    {
        var client = await api.AdminAsync();

        var license = await client.GetFromJsonAsync<GetLicenseResult>("api/v1/Licenses/GetLicense");

        // No licence is stored, so the key comes back null and the user count 0.
        Assert.Equal((null, 0), (license!.Key, license.NumberOfUsers));
    }

    [Fact]
    public async Task ActivatePassesOnTheLicenceServersRefusal()
    {
        var client = await api.AdminAsync();

        var response = await client.PostPacketAsync("api/v1/Licenses/Activate", "KEY-123");

        Assert.Equal((HttpStatusCode.Forbidden, Refusal), (response.StatusCode, await response.Content.ReadAsStringAsync()));
        // A refused activation must store nothing, so the License table stays empty.
        Assert.Equal(0L, await api.SqlAsync("""SELECT count(*) FROM "License" """));
    }

    [Fact]
    public async Task DeactivatePassesOnTheLicenceServersRefusal()
    {
        var client = await api.AdminAsync();

        var response = await client.PostAsync("api/v1/Licenses/Deactivate", null);

        Assert.Equal((HttpStatusCode.Forbidden, Refusal), (response.StatusCode, await response.Content.ReadAsStringAsync()));
    }
}
