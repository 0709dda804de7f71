/*
 * A user in lists: row id, login id and display name.
 */
namespace Shared;

public class User
{
    public long Id { get; set; }

    public string UserId { get; set; } = null!;

    public string? Name { get; set; }
}
