/*
 * Calls the setup endpoints without logging in. The container check must match a direct call.
 * System initialisation is refused on the fixture's configured system. On a factory built by
 * WithConnection, initialisation goes on until licence activation is refused.
 */
using System.Net;
using System.Net.Http.Json;
using Shared;

namespace CytaTo.Tests;

public class SetupTests(ApiFixture api) : IClassFixture<ApiFixture>
{
    /// <summary>
    /// Request body shared by both InitSystem tests.
    /// </summary>
    private static readonly SetupData Data = new()
    {
        DbServerName = "127.0.0.1,1", DbName = "AgileDB", DbUserName = "sa", DbPassword = "pw", LicenseKey = "KEY-123",
        ClientUpdatesDirectory = "updates", ServerUpdatesDirectory = "server", ImagePath = "images", LogPath = "logs"
    };

    [Fact]
    public async Task IsRunningInContainer()
    {
        var answer = await api.Factory.CreateClient().GetFromJsonAsync<bool>("api/v1/Setup/IsRunningInContainer");

        // The endpoint and the test run ContainerDetector in the same process, so their answers
        // must agree on any host.
        Assert.Equal(ContainerDetector.IsRunningInContainer(), answer);
    }

    [Fact]
    public async Task InitSystemRefusesAConfiguredSystem()
    {
        var response = await api.Factory.CreateClient().PostPacketAsync("api/v1/Setup/InitSystem", Data);

        Assert.Equal((HttpStatusCode.BadRequest, "System already has been initialized"), (response.StatusCode, await response.Content.ReadAsStringAsync()));
    }

    [Fact]
    public async Task InitSystemOnAFreshSystemEndsAtTheLicenceServersRefusal()
    {
        // A separate factory from WithConnection, disposed when the test ends. On it InitSystem
        // gets past the already-initialised check and stops at licence activation.
        using var fresh = api.WithConnection("");

        var response = await fresh.CreateClient().PostPacketAsync("api/v1/Setup/InitSystem", Data);

        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        // Contains rather than Equal, because only the refusal text is pinned and not any text
        // around it.
        Assert.Contains("accepts no licence", await response.Content.ReadAsStringAsync());
    }
}
