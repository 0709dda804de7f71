/*
 * A user with department, manager, status and dates. ManagerName carries the manager's full name,
 * and Password, when given, is stored as its hash, as the Update test checks.
 */
namespace Shared;

public class UserExtended : User
{
    public int? IdDepartment { get; set; }

    public long? IdManager { get; set; }

    public bool IsEnabled { get; set; }

    public bool IsSysAdmin { get; set; }

    public string? ManagerName { get; set; }

    public DateOnly? StartDate { get; set; }

    public DateOnly? TerminationDate { get; set; }

    public string? Password { get; set; }
}
