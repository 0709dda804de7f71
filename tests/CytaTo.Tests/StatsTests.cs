/*
 * Checks the statistics endpoint against five fixed rows in AllStatView. It covers totals per
 * month, every mix of grouping by name, project and department, and the filters. StatsFixture
 * seeds the rows once for the class. StatsAsync flattens each answer into a sorted string, so a
 * whole result compares in one assertion.
 */
using System.Net.Http.Json;
using Shared;

namespace CytaTo.Tests;

/// <summary>The statistics of the tasks part: rows of AllStatView for the administrator and a user he manages.</summary>
public class StatsFixture : ApiFixture
{
    /// <summary>
    /// Runs the base setup first, because AddUserAsync and SqlAsync need its database. By the
    /// filters' expected sums, departmentId matches the fifth column and projectId the sixth; the
    /// last three columns are work, leave and public hours.
    /// </summary>
    public override async Task InitializeAsync()
    {
        await base.InitializeAsync();
        long user = await AddUserAsync("judy", manager: 1);
        await SqlAsync($"""
            INSERT INTO "AllStatView" VALUES
                (2026, 1, 1, NULL, 1, 1, 'Admin', 'P1', 'D1', 1, 0.5, 0),
                (2026, 1, 1, NULL, 1, 2, 'Admin', 'P2', 'D1', 2, 0, 8),
                (2026, 1, {user}, 1, 2, 1, 'Judy', 'P1', 'D2', 4, 0, 0),
                (2026, 1, {user}, 1, 1, 1, 'Judy', 'P1', 'D1', 8, 0, 0),
                (2026, 3, {user}, 1, 2, 2, 'Judy', 'P2', 'D2', 16, 0, 0)
            """);
    }
}

public class StatsTests(StatsFixture api) : IClassFixture<StatsFixture>
{
    /// <summary>
    /// Uses the admin client unless another is given. Each row becomes "year-month
    /// name|project|department work/leave/public", with hours formatted as 0.# and empty text for
    /// fields not grouped on. The rows are sorted, so the order of the answer does not matter.
    /// </summary>
    private async Task<string> StatsAsync(string query, HttpClient? client = null)
    {
        client ??= await api.AdminAsync();
        var rows = await client.GetFromJsonAsync<List<StatResult>>("api/v1/Stats?" + query);
        return string.Join("; ", rows!.Select(x => $"{x.Year}-{x.Month} {x.FullName}|{x.ProjectName}|{x.DepartmentName} {x.ApprovedWorkHours:0.#}/{x.ApprovedLeaveHours:0.#}/{x.PublicLeaveHours:0.#}").Order());
    }

    [Fact]
    public async Task SumsHoursPerMonth()
    {
        // Without grouping, January sums 1+2+4+8 = 15 work hours, 0.5 leave and 8 public; March
        // holds the single 16-hour row.
        Assert.Equal("2026-1 || 15/0.5/8; 2026-3 || 16/0/0", await StatsAsync(""));
    }

    [Theory]
    [InlineData("groupByName=1", "2026-1 Admin|| 3/0.5/8; 2026-1 Judy|| 12/0/0")]
    [InlineData("groupByProject=1", "2026-1 |P1| 13/0.5/0; 2026-1 |P2| 2/0/8")]
    [InlineData("groupByDepartment=1", "2026-1 ||D1 11/0.5/8; 2026-1 ||D2 4/0/0")]
    [InlineData("groupByName=1&groupByProject=1", "2026-1 Admin|P1| 1/0.5/0; 2026-1 Admin|P2| 2/0/8; 2026-1 Judy|P1| 12/0/0")]
    [InlineData("groupByName=1&groupByDepartment=1", "2026-1 Admin||D1 3/0.5/8; 2026-1 Judy||D1 8/0/0; 2026-1 Judy||D2 4/0/0")]
    [InlineData("groupByProject=1&groupByDepartment=1", "2026-1 |P1|D1 9/0.5/0; 2026-1 |P1|D2 4/0/0; 2026-1 |P2|D1 2/0/8")]
    [InlineData("groupByName=1&groupByProject=1&groupByDepartment=1", "2026-1 Admin|P1|D1 1/0.5/0; 2026-1 Admin|P2|D1 2/0/8; 2026-1 Judy|P1|D1 8/0/0; 2026-1 Judy|P1|D2 4/0/0")]
    public async Task GroupsByEachMixOfNameProjectAndDepartment(string query, string expected)
    {
        // toMonth=1 drops March, so only January rows remain. For example, grouping by name gives
        // the administrator 1+2 = 3 and the managed user 4+8 = 12.
        Assert.Equal(expected, await StatsAsync("toMonth=1&" + query));
    }

    [Fact]
    public async Task FiltersByUserProjectDepartmentAndPeriod()
    {
        // userId=-1 returns user 1's two rows (1+2 = 3 work hours) for both the admin client and
        // the user client.
        Assert.Equal("2026-1 || 3/0.5/8", await StatsAsync("userId=-1"));
        Assert.Equal("2026-1 || 3/0.5/8", await StatsAsync("userId=-1", await api.UserAsync()));
        // Project 1 covers the rows with 1, 4 and 8 work hours, giving 13.
        Assert.Equal("2026-1 || 13/0.5/0", await StatsAsync("projectId=1"));
        Assert.Equal("2026-1 || 4/0/0; 2026-3 || 16/0/0", await StatsAsync("departmentId=2"));
        Assert.Equal("2026-3 || 16/0/0", await StatsAsync("fromMonth=2&toMonth=12&fromYear=2026&toYear=2026"));
        // The period runs from November 2025 to February 2026. January still qualifies although
        // month 1 lies outside 11..2, so year and month are compared together.
        Assert.Equal("2026-1 || 15/0.5/8", await StatsAsync("fromMonth=11&toMonth=2&fromYear=2025&toYear=2026"));
    }
}
