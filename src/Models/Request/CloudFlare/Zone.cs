namespace obrono.lib.helpers.Models.Request.CloudFlare;

/// <summary>
/// A zone of the account, as listed by the zones call.
/// </summary>
public class Zone
{
    public string id { get; set; }
    public string name { get; set; }
}
