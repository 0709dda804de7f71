/*
 * The reply of login, password change and token refresh: access token, user id and admin flag.
 */
namespace Shared;

public class AuthenticationPacket
{
    public string AccessToken { get; set; } = null!;

    public long Id { get; set; }

    public bool IsAdmin { get; set; }
}
