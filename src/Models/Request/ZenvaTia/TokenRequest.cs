/*
 * Carries a username and a password as two plain strings.
 */
namespace obrono.lib.helpers.Models.Request.ZenvaTia;

public class TokenRequest
{
    public string Username { get; set; }

    public string Password { get; set; }
}
