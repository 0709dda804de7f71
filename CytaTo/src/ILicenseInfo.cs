/*
 * Read-only contract for license details: a name, an email and a number of users.
 */
namespace CytaTo
{
    public interface ILicenseInfo
    {
        string Name { get; }
        string Email { get; }
        int NumberOfUsers { get; }
    }

}
