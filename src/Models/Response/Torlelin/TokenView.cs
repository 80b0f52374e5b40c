/*
 * Holds a token, its expiry as a number and the user id.
 */
using Newtonsoft.Json;

namespace obrono.lib.helpers.Models.Response.Torlelin;

public class TokenView
{
    public string token { get; set; }

    public double expires_in { get; set; }

    public long user_id { get; set; }
}
