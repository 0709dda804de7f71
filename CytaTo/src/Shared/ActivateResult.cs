/*
 * A reply that carries only a user count, NumberOfUsers.
 */
namespace Shared;

public class ActivateResult
{
    public int NumberOfUsers { get; set; }
}
