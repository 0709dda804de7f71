/*
 * A licence key, which may be null, with its NumberOfUsers.
 */
namespace Shared;

public class GetLicenseResult
{
    public string? Key { get; set; }

    public int NumberOfUsers { get; set; }
}
