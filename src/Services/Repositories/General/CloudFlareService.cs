using obrono.lib.helpers.General;
using obrono.lib.helpers.Models;
using obrono.lib.helpers.Models.Request.CloudFlare;
using obrono.lib.helpers.Models.Response.CloudFlare;
using obrono.lib.helpers.Services.Interfaces.General;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Serilog;
using System.Globalization;

namespace obrono.lib.helpers.Services.Repositories.General
{
    public class CloudFlareService : ICloudFlareService
    {
        private readonly Config _config;
        private readonly IConfiguration _configuration;
        private readonly IHttpClientService _httpClientService;
        private Dictionary<string, string> _headers = new Dictionary<string, string>();
        public CloudFlareService(IOptions<Config> config, IHttpClientService httpClientService, IConfiguration configuration)
        {
            _config = config.Value;
            _httpClientService = httpClientService;
            _configuration = configuration;
            // A missing or blank token stops construction, so every request below can assume the
            // Authorization header is present.
            if (string.IsNullOrWhiteSpace(_configuration["Program:CloudFlareToken"]))
            {
                throw new ApplicationException("Implement Program:CloudFlareToken");
            }
            // This header dictionary is built once here and passed unchanged to every request this
            // service makes.
            _headers.Add("Authorization", "Bearer " + _configuration["Program:CloudFlareToken"]);
        }
        public async Task<Response<object>> VerifyToken()
        {
            var result = (await _httpClientService.GetRequest<Response<object>, Response<JObject>>("https://api.cloudflare.com/client/v4/user/tokens/verify", _headers)).Item2;

            return result;
        }
        public async Task<List<Zone>> Zones(int page = 1, int per_page = 1000)
        {
            var param = new Dictionary<string, string>() { { "page", page.ToString() }, { "per_page", per_page.ToString() } };
            var url = RequestHelper.BuildUrl("https://api.cloudflare.com/client/v4/zones", param);
            var result = await _httpClientService.GetRequest<Response<List<Zone>>, Response<JObject>>(url, _headers);
            if (result.Item2.Success)
            {
                return result.Item2.Result;
            }
            // Callers receive null, not an empty list, when the API reports failure.
            return null;
        }
        public async Task<List<Models.Response.CloudFlare.Dns>> GetAllDns()
        {
            List<Models.Response.CloudFlare.Dns> dnses = new List<Models.Response.CloudFlare.Dns>();

            // Only one page is read, up to 1000 zones by default. Each zone likewise yields only
            // its first page of records.
            var zones = await Zones();
            foreach (Zone zone in zones)
            {
                var dns = await GetDnsByZoneId(zone.id);
                foreach (Models.Response.CloudFlare.Dns domainName in dns)
                {
                    dnses.Add(domainName);
                }
            }

            return dnses;
        }
        public async Task<List<Models.Response.CloudFlare.Dns>> GetDnsByZoneId(string zoneId, int page = 1, int per_page = 1000)
        {
            var param = new Dictionary<string, string>() { { "page", page.ToString() }, { "per_page", per_page.ToString() } };
            var url = RequestHelper.BuildUrl("https://api.cloudflare.com/client/v4/zones/" + zoneId + "/dns_records", param);
            var result = await _httpClientService.GetRequest<Response<List<Models.Response.CloudFlare.Dns>>, Response<JObject>>(url, _headers);
            if (result.Item2.Success)
            {
                return result.Item2.Result;
            }
            return null;
        }
        public async Task<Response<JObject>> DnsSave(string zoneId, string dnsId, Models.Request.CloudFlare.Dns content)
        {
            var result = new Response<JObject>();

            string url = "https://api.cloudflare.com/client/v4/zones/" + zoneId + "/dns_records";

            // A non-empty dnsId updates that record with PUT on its own URL. A null or empty dnsId
            // creates a new record with POST on the zone's record list.
            if (!string.IsNullOrEmpty(dnsId))
            {
                url = url + "/" + dnsId;

                result = (await _httpClientService.PutRequest<Models.Request.CloudFlare.Dns, Response<JObject>, Response<JObject>>(url, content, _headers)).Item2;
            }
            else
            {
                result = (await _httpClientService.PostRequest<Models.Request.CloudFlare.Dns, Response<JObject>, Response<JObject>>(url, content, _headers)).Item2;
            }

            return result;
        }
        public async Task<bool> DnsDelete(string zoneId, string dnsId)
        {
            bool result = false;
            var response = await _httpClientService.DeleteRequest<JObject, Response<JObject>>("https://api.cloudflare.com/client/v4/zones/" + zoneId + "/dns_records" + "/" + dnsId, _headers);
            // The result is the "success" flag from the response body.
            result = response.Item2.Value<bool>("success");
            return result;
        }

    }
    /// <summary>
    /// Newtonsoft.Json asks this resolver for the JSON name of each property.
    /// </summary>
    public class LowercaseFirstLetterContractResolver : DefaultContractResolver
    {
        protected override string ResolvePropertyName(string propertyName)
        {
            // Lowercases only the first character, so "ZoneId" becomes "zoneId" and the rest keeps
            // its casing.
            if (!string.IsNullOrEmpty(propertyName) && propertyName.Length > 1)
            {
                return char.ToLower(propertyName[0], CultureInfo.InvariantCulture) + propertyName.Substring(1);
            }
            // A one-character name is lowercased entirely, so "A" becomes "a".
            return propertyName.ToLowerInvariant();
        }
    }
}
