/*
 * Takes one department through add, rename, list and delete, then checks that deleting or renaming
 * the removed id gives 404. Add answers the new id wrapped in Result<int>. Shared.Department is
 * written out in full because this file does not import Shared.
 */
using System.Net;
using System.Net.Http.Json;

namespace CytaTo.Tests;

public class DepartmentsTests(ApiFixture api) : IClassFixture<ApiFixture>
{
    [Fact]
    public async Task AddRenameListAndDelete()
    {
        var client = await api.AdminAsync();

        var added = await (await client.PostPacketAsync("api/v1/Departments/Add", new Shared.Department { Name = "Sales" })).Content.ReadFromJsonAsync<Result<int>>();
        Assert.Equal(HttpStatusCode.OK, (await client.PostPacketAsync("api/v1/Departments/Update", new Shared.Department { Id = added!.Value, Name = "Marketing" })).StatusCode);

        var list = await client.GetFromJsonAsync<List<Shared.Department>>("api/v1/Departments");
        // Assert.Single also checks that no other department exists in this class's database.
        Assert.Equal("Marketing", Assert.Single(list!).Name);

        Assert.Equal(HttpStatusCode.OK, (await client.PostPacketAsync("api/v1/Departments/Delete", added.Value)).StatusCode);
        Assert.Empty((await client.GetFromJsonAsync<List<Shared.Department>>("api/v1/Departments"))!);
        // After the delete, the same id is unknown to both Delete and Update.
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostPacketAsync("api/v1/Departments/Delete", added.Value)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostPacketAsync("api/v1/Departments/Update", new Shared.Department { Id = added.Value, Name = "X" })).StatusCode);
    }
}
