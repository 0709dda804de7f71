/*
 * A project with its enabled flag and its admin's id and name; IdAdmin and AdminName are nullable,
 * as Project.Admin is.
 */
namespace Shared;

public class ProjectExtended
{
    public long Id { get; set; }

    public string Name { get; set; } = null!;

    public long? IdAdmin { get; set; }

    public string? AdminName { get; set; }

    public bool IsEnabled { get; set; }
}
