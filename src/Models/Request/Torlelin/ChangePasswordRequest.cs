/*
 * Carries a password change as the new and the old password strings.
 */
namespace obrono.lib.helpers.Models.Request.Torlelin;
public class ChangePasswordRequest
{
    public string NewPassword { get; set; }

    public string OldPassword { get; set; }
}
