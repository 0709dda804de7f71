/*
 * Working-time settings with the time they were last refreshed; the day length and the short-leave
 * limit are whole seconds.
 */
namespace Shared;

public class WorkEnvironment
{
    public DateTimeOffset LastRefresh { get; set; }

    public TimeOnly CheckInTime { get; set; }

    public List<DayOfWeek> WeekEndDays { get; set; } = new List<DayOfWeek>();

    public int WorkingSecondsPerDay { get; set; }

    public int MaxShortLeaveSeconds { get; set; }

    public bool IsTimeBoxingEnabled { get; set; }
}

/// <summary>
/// The Type of a row of GetWorkingEnvironment().
/// </summary>
public enum EnvProperty
{
    /// <summary>
    /// The ordinals start at 0 in declaration order, so reordering the names changes which stored
    /// Type value each one reads.
    /// </summary>
    CHECK_IN_TIME,
    WEEK_END_DAYS,
    WORKING_TIME_PER_DAY,
    MAX_SHORT_LEAVE_SECONDS,
    IS_TIMEBOXING_ENABLED
}
