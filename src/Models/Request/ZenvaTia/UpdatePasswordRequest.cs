/*
 * Pairs an account id with a password, both held as plain strings.
 */
namespace obrono.lib.helpers.Models.Request.ZenvaTia;

public class UpdatePasswordRequest
{
    public string AccountId { get; set; }

    public string Password { get; set; }
}
