/*
 * Tests the working-environment settings. An anonymous read maps the database's rows into a
 * WorkEnvironment, and the administrator setters return fixed status codes. The read is checked
 * twice: first against the seeded rows, then after the database function that supplies those rows
 * has been replaced.
 */
using System.Net;
using System.Net.Http.Json;
using Shared;

namespace CytaTo.Tests;

public class SettingsTests(ApiFixture api) : IClassFixture<ApiFixture>
{
    [Fact]
    public async Task GetWorkEnvMapsTheDatabasesRows()
    {
        var client = api.Factory.CreateClient();

        var defaults = await client.GetFromJsonAsync<WorkEnvironment>("api/v1/Settings/GetWorkEnv");
        // Seeded defaults: check-in at 09:00, 28800 seconds (eight hours) of work per day, 3600
        // seconds (one hour) of short leave, and time boxing off.
        Assert.Equal((new TimeOnly(9, 0), 28800, 3600, false), (defaults!.CheckInTime, defaults.WorkingSecondsPerDay, defaults.MaxShortLeaveSeconds, defaults.IsTimeBoxingEnabled));
        // The default weekend is Saturday and Sunday, in that order.
        Assert.Equal([DayOfWeek.Saturday, DayOfWeek.Sunday], defaults.WeekEndDays);

        // Replaces the function the endpoint reads from with one that returns four fixed (Type,
        // Value) pairs; the asserts below pin the fields mapped from them. The replacement stays
        // in the fixture's database for the rest of the class.
        await api.SqlAsync("""CREATE OR REPLACE FUNCTION GetWorkingEnvironment() RETURNS TABLE ("Type" int, "Value" int) LANGUAGE sql AS $$ VALUES (0, 515), (1, 5), (4, 1), (9, 7) $$""");
        var changed = await client.GetFromJsonAsync<WorkEnvironment>("api/v1/Settings/GetWorkEnv");
        Assert.Equal((new TimeOnly(8, 35), 0, true), (changed!.CheckInTime, changed.WorkingSecondsPerDay, changed.IsTimeBoxingEnabled));
        Assert.Equal([DayOfWeek.Friday], changed.WeekEndDays);
    }

    [Fact]
    public async Task SettersSendSqlServerDdlAndRefuseAnEmptyWeekend()
    {
        var client = await api.AdminAsync();

        // An empty weekend list is refused with BadRequest. This differs from the
        // InternalServerError that every other setter call here returns, as the asserts below pin.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostPacketAsync("api/v1/Settings/SetWeekEndDays", Array.Empty<DayOfWeek>())).StatusCode);
        Assert.Equal(HttpStatusCode.InternalServerError, (await client.PostPacketAsync("api/v1/Settings/SetWeekEndDays", new[] { DayOfWeek.Friday })).StatusCode);
        Assert.Equal(HttpStatusCode.InternalServerError, (await client.PostPacketAsync("api/v1/Settings/SetCheckInTime", new TimeOnly(8, 0))).StatusCode);
        Assert.Equal(HttpStatusCode.InternalServerError, (await client.PostPacketAsync("api/v1/Settings/SetMaxShortLeaveSeconds", 60)).StatusCode);
        Assert.Equal(HttpStatusCode.InternalServerError, (await client.PostPacketAsync("api/v1/Settings/SetWorkingSecondsPerDay", 60)).StatusCode);
        Assert.Equal(HttpStatusCode.InternalServerError, (await client.PostPacketAsync("api/v1/Settings/SetIsTimeBoxingEnabled", true)).StatusCode);
    }
}
