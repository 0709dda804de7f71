/*
 * A keyless row of the AllStatView view: a year and month, user, manager, department and project
 * ids with their names, and three decimal hour totals.
 */
namespace DataAccess;

public partial class AllStatView
{
    public short Year { get; set; }

    public byte Month { get; set; }

    public long IdAppUser { get; set; }

    public long? IdAppUserManager { get; set; }

    public int IdDepartment { get; set; }

    public long IdProject { get; set; }

    public string? FullName { get; set; }

    public string? ProjectName { get; set; }

    public string? DepartmentName { get; set; }

    public decimal ApprovedWorkHours { get; set; }

    public decimal ApprovedLeaveHours { get; set; }

    public decimal PublicLeaveHours { get; set; }
}
