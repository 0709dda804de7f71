/*
 * The body of UpdatePassword: the current password, which must match, and the new one.
 */
namespace Shared;

public class ChangePasswordToken
{
    public string OldPassword { get; set; } = null!;

    public string NewPassword { get; set; } = null!;
}
