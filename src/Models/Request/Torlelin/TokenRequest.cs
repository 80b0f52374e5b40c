namespace obrono.lib.helpers.Models.Request.Torlelin;
/// <summary>
/// Same two fields as the ZenvaTia TokenRequest, in a separate namespace.
/// </summary>
public class TokenRequest
{
    public string Username { get; set; }

    public string Password { get; set; }
}
