/*
 * Contract for Cloudflare API calls: checking the token, listing zones and DNS records a page at a
 * time (by default page 1, 100 per page), and saving or deleting one DNS record within a zone.
 */
using obrono.lib.helpers.Models.Request.CloudFlare;
using obrono.lib.helpers.Models.Response.CloudFlare;
using Newtonsoft.Json.Linq;

namespace obrono.lib.helpers.Services.Interfaces.General;

public interface ICloudFlareService
{
    Task<Response<dynamic>> VerifyToken();
    Task<List<Models.Request.CloudFlare.Zone>> Zones(int page = 1, int per_page = 100);
    Task<List<Models.Response.CloudFlare.Dns>> GetAllDns();
    Task<List<Models.Response.CloudFlare.Dns>> GetDnsByZoneId(string zoneId, int page = 1, int per_page = 100);
    Task<Response<JObject>> DnsSave(string zoneId, string dnsId, Models.Request.CloudFlare.Dns content);
    Task<bool> DnsDelete(string zoneId, string dnsId);
}
