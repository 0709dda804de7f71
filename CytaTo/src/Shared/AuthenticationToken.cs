namespace Shared;

/// <summary>
/// What the access token holds: it is serialized and encrypted with EncryptServerSym.
/// </summary>
public class AuthenticationToken(long id, string userId, bool isSysAdmin, DateTimeOffset expiryDate, string? refreshToken)
{
    public long Id { get; set; } = id;

    public string UserId { get; set; } = userId;

    public bool IsSysAdmin { get; set; } = isSysAdmin;

    public DateTimeOffset ExpiryDate { get; set; } = expiryDate;

    /// <summary>
    /// May be null; nothing in this class checks ExpiryDate against the clock.
    /// </summary>
    public string? RefreshToken { get; set; } = refreshToken;
}
