/*
 * Holds an auth token and its expiry, kept as a string.
 */
using Newtonsoft.Json;

namespace obrono.lib.helpers.Models.Response.Torlelin;

public class AuthenticatedView
{
    public string token { get; set; }
    
    public string expires_in { get; set; }
}
