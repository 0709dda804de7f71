/*
 * A row of the AppUser table. IdAppUserManager refers to another row of the same table, loaded
 * through IdAppUserManagerNavigation; null means no manager.
 */
namespace DataAccess;

public partial class AppUser
{
    public long Id { get; set; }

    public string UserId { get; set; } = null!;

    public string FullName { get; set; } = null!;

    public string PasswordHash { get; set; } = null!;

    public bool IsEnabled { get; set; }

    public bool IsSysAdmin { get; set; }

    public int? IdDepartment { get; set; }

    public long? IdAppUserManager { get; set; }

    public DateOnly? StartDate { get; set; }

    public DateOnly? TerminationDate { get; set; }

    /// <summary>
    /// Cleared when Update disables the user, as the tests check.
    /// </summary>
    public string? RefreshToken { get; set; }

    public DateTime? RefreshTokenExpiryTime { get; set; }

    public virtual AppUser? IdAppUserManagerNavigation { get; set; }
}
