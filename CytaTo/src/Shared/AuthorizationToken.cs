/*
 * The login request: a user id and plain password, sent as an encrypted packet.
 */
namespace Shared;

public class AuthorizationToken
{
    public string UserId { get; set; } = null!;

    public string Password { get; set; } = null!;
}
