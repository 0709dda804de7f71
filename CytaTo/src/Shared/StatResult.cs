/*
 * One AllStatView row as the API returns it: the period, the names and the three hour totals,
 * without the view's id columns.
 */
namespace Shared;

public class StatResult
{
    public short Year { get; set; }

    public byte Month { get; set; }

    public string? FullName { get; set; }

    public string? ProjectName { get; set; }

    public string? DepartmentName { get; set; }

    public decimal ApprovedWorkHours { get; set; }

    public decimal ApprovedLeaveHours { get; set; }

    public decimal PublicLeaveHours { get; set; }
}
