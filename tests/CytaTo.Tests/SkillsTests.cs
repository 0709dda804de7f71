/*
 * Tests the skill endpoints in two runs. One run, as the administrator, creates skills, reads
 * filtered lists, updates and deletes. The other runs as a non-admin user whose writes and reads
 * reach only the users he manages. Users and projects are added through the fixture and raw SQL.
 * Refused requests are checked against the Skill table, to show that a Forbidden answer changed
 * nothing.
 */
using System.Net;
using System.Net.Http.Json;
using Shared;

namespace CytaTo.Tests;

public class SkillsTests(ApiFixture api) : IClassFixture<ApiFixture>
{
    [Fact]
    public async Task CreateListUpdateAndDelete()
    {
        var client = await api.AdminAsync();
        long other = await api.AddUserAsync("ivan");
        // Inserts a new enabled project straight into the table; SqlAsync returns the RETURNING
        // value as an object, which is unboxed to long.
        long project = (long)(await api.SqlAsync("""INSERT INTO "Project" ("Name", "IsEnabled") VALUES ('Skills', true) RETURNING "Id" """))!;

        var budget = await (await client.PostPacketAsync("api/v1/Skills", new SkillExtended { idProject = project, Budget = 12.5m, Subject = "Design", Enabled = true, IdAppUser = 1 })).Content.ReadFromJsonAsync<LongId>();
        // Project 0 with IsTransfer set; this skill is found only by the isTransfer filter below.
        await client.PostPacketAsync("api/v1/Skills", new SkillExtended { idProject = 0, Budget = 3, Subject = "Moved", Enabled = true, IdAppUser = 1, IsTransfer = true });
        // A disabled skill for the second user, read back later through GetUserSkills.
        await client.PostPacketAsync("api/v1/Skills", new SkillExtended { idProject = 0, Budget = 4, Subject = "Ivan's", Enabled = false, IdAppUser = other });

        var own = await client.GetFromJsonAsync<List<Skill>>($"api/v1/Skills?idProject={project}");
        var skill = Assert.Single(own!);
        // A new skill starts with Consumed 0 and keeps the project, budget and subject it was
        // created with.
        Assert.Equal((budget!.Id, project, 12.5m, 0m, "Design"), (skill.Id, skill.idProject, skill.Budget, skill.Consumed, skill.Subject));
        Assert.Equal("Moved", Assert.Single((await client.GetFromJsonAsync<List<Skill>>("api/v1/Skills?isTransfer=true"))!).Subject);
        // A project with no skills gives an empty list, not an error.
        Assert.Empty((await client.GetFromJsonAsync<List<Skill>>("api/v1/Skills?idProject=5"))!);

        var users = await client.GetFromJsonAsync<List<SkillExtended>>($"api/v1/Skills/GetUserSkills?userId={other}");
        var user = Assert.Single(users!);
        // GetUserSkills also returns the user's disabled skill, so it does not filter on Enabled.
        Assert.Equal(("Ivan's", other, false), (user.Subject, user.IdAppUser, user.Enabled));

        Assert.Equal(HttpStatusCode.OK, (await client.PostPacketAsync("api/v1/Skills/Update", new SkillExtended { Id = budget.Id, Budget = 20, Subject = "Build", Enabled = true })).StatusCode);
        // Read back with SQL: a Budget of 20 comes back as 20.00, so the column keeps two decimal
        // places.
        Assert.Equal("Build 20.00", await api.SqlAsync($"""SELECT concat_ws(' ', "Subject", "Budget") FROM "Skill" WHERE "Id" = {budget.Id}"""));
        Assert.Equal(HttpStatusCode.OK, (await client.PostPacketAsync("api/v1/Skills/Delete", budget.Id)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostPacketAsync("api/v1/Skills/Delete", budget.Id)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostPacketAsync("api/v1/Skills/Update", new SkillExtended { Id = budget.Id })).StatusCode);
        // Creating a skill for project id 77 is answered with Conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostPacketAsync("api/v1/Skills", new SkillExtended { idProject = 77, IdAppUser = 1 })).StatusCode);
    }

    [Fact]
    public async Task AUserWhoIsNotAnAdminSetsSkillsOnlyForTheUsersHeManages()
    {
        var client = await api.UserAsync();
        // Added with manager 1, this is the user the non-admin client may set skills for; the next
        // user has no manager and is out of reach.
        long managed = await api.AddUserAsync("kate", manager: 1);
        long other = await api.AddUserAsync("leo");
        // A positional insert, so the values follow the Skill table's column order. The skill
        // belongs to the unmanaged user, who is also its ApprovedBy.
        long skill = (long)(await api.SqlAsync($"""INSERT INTO "Skill" VALUES (DEFAULT, 0, 5, 0, 'Leo''s', now(), true, {other}, false, {other}) RETURNING "Id" """))!;

        Assert.Equal(HttpStatusCode.OK, (await client.PostPacketAsync("api/v1/Skills", new SkillExtended { idProject = 0, Budget = 1, IdAppUser = managed })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostPacketAsync("api/v1/Skills", new SkillExtended { idProject = 0, Budget = 1, IdAppUser = other })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostPacketAsync("api/v1/Skills/Update", new SkillExtended { Id = skill, Budget = 99 })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostPacketAsync("api/v1/Skills/Delete", skill)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync($"api/v1/Skills/GetUserSkills?userId={other}")).StatusCode);
        // The refused update and delete left the row as inserted: budget still 5.00 and ApprovedBy
        // unchanged.
        Assert.Equal("5.00 " + other, await api.SqlAsync($"""SELECT concat_ws(' ', "Budget", "ApprovedBy") FROM "Skill" WHERE "Id" = {skill}"""));
        // The refused create added no row, so the unmanaged user still has only the inserted
        // skill.
        Assert.Equal(1L, await api.SqlAsync($"""SELECT count(*) FROM "Skill" WHERE "IdAppUser" = {other}"""));
    }
}
