/*
 * Holds the id and name of a CloudFlare account as two plain string properties.
 */
namespace obrono.lib.helpers.Models.Request.CloudFlare;

public class Account
{
    public string id { get; set; }
    public string name { get; set; }
}
