/*
 * A row of the Project table; Admin is an optional AppUser id, loaded as AdminNavigation.
 */
namespace DataAccess;

public partial class Project
{
    public long Id { get; set; }

    public string Name { get; set; } = null!;

    public long? Admin { get; set; }

    public bool IsEnabled { get; set; }

    public virtual AppUser? AdminNavigation { get; set; }
}
