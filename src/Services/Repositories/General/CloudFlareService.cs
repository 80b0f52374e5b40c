/*
 * Wraps the Cloudflare v4 REST API for zones and DNS records, plus a Newtonsoft contract resolver
 * that lowercases the first letter of property names. The constructor reads the base URL and
 * bearer token from configuration and builds a single Authorization header that every request
 * reuses. Each method builds a URL, calls the injected HTTP client service and reads its success
 * or error slot. Listing methods return the result list only when the envelope reports success,
 * and null otherwise. GetAllDns chains Zones and GetDnsByZoneId, while the save and verify calls
 * pass back whichever envelope arrived.
 */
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
        private readonly string _urlBase;
        /// <summary>
        /// Filled once in the constructor and passed unchanged to every request, so it holds only
        /// the Authorization entry.
        /// </summary>
        private Dictionary<string, string> _headers = new Dictionary<string, string>();
        /// <summary>
        /// Construction fails with ApplicationException when Program:CloudFlareToken is missing,
        /// empty or whitespace, so no instance can exist without a token.
        /// </summary>
        public CloudFlareService(IOptions<Config> config, IHttpClientService httpClientService, IConfiguration configuration)
        {
            _config = config.Value;
            _httpClientService = httpClientService;
            _configuration = configuration;
            // Without a configured Program:CloudFlareUrlBase, requests go to the public v4
            // endpoint.
            _urlBase = _configuration["Program:CloudFlareUrlBase"] ?? "https://api.cloudflare.com/client/v4";
            if (string.IsNullOrWhiteSpace(_configuration["Program:CloudFlareToken"]))
            {
                throw new ApplicationException("Implement Program:CloudFlareToken");
            }
            _headers.Add("Authorization", "Bearer " + _configuration["Program:CloudFlareToken"]);
        }
        public async Task<Response<object>> VerifyToken()
        {
            // A refused token comes back with an error status, so its envelope is in the error slot.
            var result = await _httpClientService.GetRequest<Response<object>, Response<object>>(_urlBase + "/user/tokens/verify", _headers);

            return result.Ok ?? result.Errors;
        }
        public async Task<List<Zone>> Zones(int page = 1, int per_page = 1000)
        {
            // With the defaults, page "1" and per_page "1000" are handed to RequestHelper.BuildUrl
            // as the query parameters.
            var param = new Dictionary<string, string>() { { "page", page.ToString() }, { "per_page", per_page.ToString() } };
            var url = RequestHelper.BuildUrl(_urlBase + "/zones", param);
            // The error body is parsed but dropped here, so callers cannot tell a failed request
            // from an envelope whose Success is false.
            var result = await _httpClientService.GetRequest<Response<List<Zone>>, Response<JObject>>(url, _headers);
            // Comparing with true treats a missing success body and a false Success flag alike,
            // and both give null.
            if (result.Ok?.Success == true)
            {
                return result.Ok.Result;
            }
            return null;
        }
        public async Task<List<Models.Response.CloudFlare.Dns>> GetAllDns()
        {
            List<Models.Response.CloudFlare.Dns> dnses = new List<Models.Response.CloudFlare.Dns>();

            // Only one page is read, up to 1000 zones by default. Each zone likewise yields only
            // its first page of records.
            // A failed zone or record listing fails the whole listing with null, as the calls
            // below report it.
            var zones = await Zones();
            if (zones == null) return null;
            foreach (Zone zone in zones)
            {
                // Zones are read one after another, one awaited request each, so records come out
                // grouped by zone in the order the zones were listed.
                var dns = await GetDnsByZoneId(zone.id);
                if (dns == null) return null;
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
            var url = RequestHelper.BuildUrl(_urlBase + "/zones/" + zoneId + "/dns_records", param);
            var result = await _httpClientService.GetRequest<Response<List<Models.Response.CloudFlare.Dns>>, Response<JObject>>(url, _headers);
            if (result.Ok?.Success == true)
            {
                return result.Ok.Result;
            }
            return null;
        }
        public async Task<Response<JObject>> DnsSave(string zoneId, string dnsId, Models.Request.CloudFlare.Dns content)
        {
            var result = new Response<JObject>();

            string url = _urlBase + "/zones/" + zoneId + "/dns_records";

            // A non-empty dnsId means the record exists, so it is replaced with PUT at
            // /dns_records/{dnsId}. A null or empty id creates a new record with POST on
            // /dns_records.
            if (!string.IsNullOrEmpty(dnsId))
            {
                url = url + "/" + dnsId;

                var put = await _httpClientService.PutRequest<Models.Request.CloudFlare.Dns, Response<JObject>, Response<JObject>>(url, content, _headers);
                // Falling back to the error envelope lets the caller read the API's own error
                // details instead of getting null.
                result = put.Ok ?? put.Errors;
            }
            else
            {
                var post = await _httpClientService.PostRequest<Models.Request.CloudFlare.Dns, Response<JObject>, Response<JObject>>(url, content, _headers);
                result = post.Ok ?? post.Errors;
            }

            return result;
        }
        public async Task<bool> DnsDelete(string zoneId, string dnsId)
        {
            bool result = false;
            // The path is /zones/{zoneId}/dns_records/{dnsId}.
            var response = await _httpClientService.DeleteRequest<JObject, Response<JObject>>(_urlBase + "/zones/" + zoneId + "/dns_records" + "/" + dnsId, _headers);
            // The result is the "success" flag from the response body; a failed delete has its body
            // in the error slot.
            result = response.Ok?.Value<bool>("success") ?? false;
            return result;
        }

    }
    public class LowercaseFirstLetterContractResolver : DefaultContractResolver
    {
        /// <summary>
        /// Turns a name such as "ZoneId" into "zoneId", changing only the first character with
        /// invariant culture.
        /// </summary>
        protected override string ResolvePropertyName(string propertyName)
        {
            if (!string.IsNullOrEmpty(propertyName) && propertyName.Length > 1)
            {
                return char.ToLower(propertyName[0], CultureInfo.InvariantCulture) + propertyName.Substring(1);
            }
            // Names of one character are fully lowercased here, so "X" becomes "x", and an empty
            // name stays empty.
            return propertyName.ToLowerInvariant();
        }
    }
}
