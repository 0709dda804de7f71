/*
 * Runs the project endpoints in one administrator session: create, rename, list under different
 * filters, delete, and the status codes for a missing or duplicate project. The lists also hold a
 * project named Undefined with Id 0, which this test never creates, so the expected sets include
 * it.
 */
using System.Net;
using System.Net.Http.Json;
using Shared;

namespace CytaTo.Tests;

public class ProjectsTests(ApiFixture api) : IClassFixture<ApiFixture>
{
    [Fact]
    public async Task CreateUpdateListAndDelete()
    {
        var client = await api.AdminAsync();

        var created = await (await client.PostPacketAsync("api/v1/Projects", new ProjectExtended { Name = "Apollo", IdAdmin = 1, IsEnabled = true })).Content.ReadFromJsonAsync<LongId>();
        var hidden = await (await client.PostPacketAsync("api/v1/Projects", new ProjectExtended { Name = "Hidden", IsEnabled = false })).Content.ReadFromJsonAsync<LongId>();
        Assert.Equal(HttpStatusCode.OK, (await client.PostPacketAsync("api/v1/Projects/Update", new ProjectExtended { Id = created!.Id, Name = "Artemis", IdAdmin = 1, IsEnabled = true })).StatusCode);

        var enabled = await client.GetFromJsonAsync<List<Project>>("api/v1/Projects");
        // The plain list holds enabled projects only, so the disabled Hidden is absent and
        // Undefined is present.
        Assert.Equal(["Artemis", "Undefined"], enabled!.Select(x => x.Name).Order());

        var extended = await client.GetFromJsonAsync<List<ProjectExtended>>("api/v1/Projects/GetProjectExtendedList?onlyEnabled=0");
        // With onlyEnabled=0, Hidden appears and Undefined does not. AdminName is the
        // administrator's name for IdAdmin 1 and empty when no admin is set, which is why "Hidden
        // " ends in a space.
        Assert.Equal(["Artemis Administrator", "Hidden "], extended!.Select(x => $"{x.Name} {x.AdminName}").Order());
        var withUndefined = await client.GetFromJsonAsync<List<ProjectExtended>>("api/v1/Projects/GetProjectExtendedList?skipUndefined=0");
        // With skipUndefined=0, Id 0 joins the list and Hidden drops out again, so the
        // enabled-only filter is the default.
        Assert.Equal([0, created.Id], withUndefined!.Select(x => x.Id).Order());

        Assert.Equal(HttpStatusCode.OK, (await client.PostPacketAsync("api/v1/Projects/Delete", hidden!.Id)).StatusCode);
        // The second delete of the same id finds no row and answers NotFound; updating that id
        // afterwards does the same.
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostPacketAsync("api/v1/Projects/Delete", hidden.Id)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostPacketAsync("api/v1/Projects/Update", new ProjectExtended { Id = hidden.Id, Name = "X" })).StatusCode);
        // Artemis exists after the rename, so a new project with that name is a Conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostPacketAsync("api/v1/Projects", new ProjectExtended { Name = "Artemis" })).StatusCode);
    }
}
