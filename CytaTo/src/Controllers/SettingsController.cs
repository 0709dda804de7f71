/*
 * Reads and changes the working-environment settings: check-in time, weekend days, working seconds
 * per day, maximum short-leave seconds and the timeboxing flag. GetWorkEnv reads typed rows from
 * the SQL table-valued function GetWorkingEnvironment and folds them into one WorkEnvironment.
 * Each admin setter decrypts a SecuredDataPacket and runs ALTER FUNCTION, so that a database
 * function's body returns the new value as a constant. Setters log failures and return 500.
 * GetWorkEnv has no catch of its own.
 */
using DataAccess;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using SecurityModels;
using Shared;

namespace CytaTo.Controllers;

[ApiController]
[Route("api/v1/[controller]")]
public class SettingsController : ControllerBase, IDisposable
{
    private readonly AgileDbContext _db;
    private readonly ILogger<SettingsController> _logger;

    public SettingsController(AgileDbContext db, ILogger<SettingsController> logger)
    {
        _db = db;
        _logger = logger;
    }

    [HttpGet]
    [Route("GetWorkEnv")]
    public async Task<IActionResult> GetWorkEnv()
    {
        WorkEnvironment workEnvironment = new WorkEnvironment();

        // Each row's Type selects which property its integer Value fills. Rows whose Type matches
        // none of the five branches are ignored.
        IList<EnvironmentVariable> envVars = await _db.EnvironmentVariables.FromSqlRaw("SELECT * FROM GetWorkingEnvironment()").ToListAsync();

        workEnvironment.LastRefresh = DateTimeOffset.UtcNow;

        foreach (var item in envVars)
        {
            if (item.Type == (int)EnvProperty.CHECK_IN_TIME)
            {
                // The check-in time is stored as minutes since midnight: 510 gives 510/60 = 8 and
                // 510%60 = 30, so 08:30. A value of 1440 or more yields hour 24 and TimeOnly
                // throws.
                workEnvironment.CheckInTime = new TimeOnly(item.Value / 60, item.Value % 60);
            }
            else if (item.Type == (int)EnvProperty.WEEK_END_DAYS)
            {
                // There is one row per weekend day, so several rows accumulate in the list. Each
                // int is cast directly to DayOfWeek, where 0 is Sunday and 6 is Saturday.
                workEnvironment.WeekEndDays.Add((DayOfWeek)item.Value);
            }
            else if (item.Type == (int)EnvProperty.WORKING_TIME_PER_DAY)
            {
                workEnvironment.WorkingSecondsPerDay = item.Value;
            }
            else if (item.Type == (int)EnvProperty.MAX_SHORT_LEAVE_SECONDS)
            {
                workEnvironment.MaxShortLeaveSeconds = item.Value;
            }
            else if (item.Type == (int)EnvProperty.IS_TIMEBOXING_ENABLED)
            {
                // Only the value 1 enables timeboxing; every other value reads as false.
                workEnvironment.IsTimeBoxingEnabled = item.Value == 1;
            }
        }
        return Ok(workEnvironment);
    }

    [HttpPost]
    [XAuthorize("admin")]
    [Route("SetCheckInTime")]
    public async Task<IActionResult> SetCheckInTime(SecuredDataPacket packet)
    {
        try
        {
            // Only Hour and Minute are written into the function, so any seconds in the value are
            // dropped.
            TimeOnly time = Generic.CryptoDeserialize<TimeOnly>(packet);

            var script = @$"ALTER FUNCTION dbo.GetCheckInTime () RETURNS @time TABLE (Hour TINYINT, Minute TINYINT) WITH ENCRYPTION 
BEGIN
	INSERT INTO @time VALUES ({time.Hour},{time.Minute});
	RETURN
END;";

            await _db.Database.ExecuteSqlRawAsync(script);
            return Ok();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex.Message);
            return Problem(); // will return status code 500
        }
    }

    [HttpPost]
    [XAuthorize("admin")]
    [Route("SetWeekEndDays")]
    public async Task<IActionResult> SetWeekEndDays(SecuredDataPacket packet)
    {
        try
        {
            IList<DayOfWeek> days = Generic.CryptoDeserialize<IList<DayOfWeek>>(packet);
            
            // An empty list is rejected because INSERT ... VALUES needs at least one row.
            if (days.Count == 0)
                return BadRequest();

            // Builds the VALUES row list. For [Saturday, Sunday], the first day gives "(6)" and
            // the loop appends ", (0)", giving "(6), (0)".
            string rows = "(" + ((int)days[0]).ToString() + ")";

            for (var i = 1; i < days.Count; i++)
            {
                rows += ", (" + ((int)days[i]).ToString() + ")";
            }

            // The row list is appended directly after VALUES. The text after -- is a SQL comment
            // inside the function body.
            var script = @"ALTER FUNCTION GetWeekEndDays() RETURNS @days TABLE(WeekEndDay INT) WITH ENCRYPTION 
BEGIN
	INSERT INTO @days VALUES" + rows + @" --1 Sunday  --7 Saturday
	RETURN
END;";

            await _db.Database.ExecuteSqlRawAsync(script);

            return Ok();

        }
        catch (Exception ex)
        {
            _logger.LogError(ex.Message);
            return Problem(); // will return status code 500
        }
    }

    [HttpPost]
    [XAuthorize("admin")]
    [Route("SetMaxShortLeaveSeconds")]
    public async Task<IActionResult> SetMaxShortLeaveSeconds(SecuredDataPacket packet)
    {
        try
        {
            // The int is written as a literal into the function body, which then returns it.
            int value = Generic.CryptoDeserialize<int>(packet);

            var script = @$"ALTER FUNCTION dbo.GetMaxShortLeaveSeconds() RETURNS INT WITH ENCRYPTION AS
BEGIN
	RETURN {value};
END;";

            await _db.Database.ExecuteSqlRawAsync(script);

            return Ok();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex.Message);
            return Problem(); // will return status code 500
        }
    }

    [HttpPost]
    [XAuthorize("admin")]
    [Route("SetWorkingSecondsPerDay")]
    public async Task<IActionResult> SetWorkingSecondsPerDay(SecuredDataPacket packet)
    {
        try
        {
            int value = Generic.CryptoDeserialize<int>(packet);

            var script = @$"ALTER FUNCTION dbo.GetWorkingSecondsPerDay() RETURNS INT WITH ENCRYPTION AS
BEGIN
	RETURN {value};
END;";

            await _db.Database.ExecuteSqlRawAsync(script);

            return Ok();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex.Message);
            return Problem(); // will return status code 500
        }
    }

    [HttpPost]
    [XAuthorize("admin")]
    [Route("SetIsTimeBoxingEnabled")]
    public async Task<IActionResult> SetIsTimeBoxingEnabled(SecuredDataPacket packet)
    {
        try
        {
            // The bool is stored as 1 or 0, and GetWorkEnv treats only 1 as enabled.
            bool value = Generic.CryptoDeserialize<bool>(packet);

            var script = @$"ALTER FUNCTION dbo.IsTimeBoxingEnabled() RETURNS INT WITH ENCRYPTION AS
BEGIN
	RETURN {(value ? 1 : 0)};
END;";

            await _db.Database.ExecuteSqlRawAsync(script);

            return Ok();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex.Message);
            return Problem(); // will return status code 500
        }
    }

    /// <summary>
    /// NonAction keeps Dispose from being routed as an endpoint. It disposes the injected context.
    /// </summary>
    [NonAction]
    public void Dispose()
    {
        _db.Dispose();
    }
}
