/*
 * Wraps the store API's script endpoints, which list, fetch one, create, update, delete and page
 * scripts over HTTP. Every public method first gets a bearer token through GetToken and refuses to
 * go on when it is blank. It then builds a URL under the base resolved at construction, with
 * enableApiResponse=true, and sends it through the injected HTTP client service, which returns a
 * status result plus a parsed success body. The read methods then resolve a time zone, falling
 * back to UTC when the ID is unknown or invalid, and shift each script's Data from UTC into it.
 * Failures throw HttpRequestException, except in delete and paging, which return false or an empty
 * page.
 */
using System.Text;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using obrono.lib.helpers.General;
using obrono.lib.helpers.Helpers.General;
using obrono.lib.helpers.Models.Request.Torlelin;
using obrono.lib.helpers.Models.Response;
using obrono.lib.helpers.Services.Interfaces.General;
using obrono.lib.helpers.Services.Interfaces.Torlelin.Store;
using Microsoft.Extensions.Configuration;
using Serilog;

namespace obrono.lib.helpers.Services.Repositories.Torlelin.Store
{
    /// <summary>
    /// Keeps no state between calls apart from the injected services and the base URL; each method
    /// builds its own headers and query dictionaries.
    /// </summary>
    public class ScriptService : IScriptService
    {
        /// <summary>
        /// Base address of the store API, looked up from configuration under the "api-store" key;
        /// every endpoint path below is appended to it.
        /// </summary>
        private readonly string _apiUrlBase;
        private readonly IConfiguration _configuration;
        private readonly IHttpClientService _httpClientService;
        private readonly ILogService<ScriptService> _logger;

        /// <summary>
        /// Reads the base URL here into a readonly field, so it stays fixed for the lifetime of
        /// this instance and later configuration changes are not picked up by it.
        /// </summary>
        public ScriptService(IConfiguration configuration, IHttpClientService httpClientService, ILogService<ScriptService> logger)
        {
            _configuration = configuration;
            _apiUrlBase = UrlBaseApiHelper.GetBaseApiUrl(_configuration, "api-store");
            _httpClientService = httpClientService;
            _logger = logger;
        }

        /// <summary>
        /// Obtains the bearer token from GetKoToken using this service's configuration and HTTP
        /// client, passing false as it stands. Each public method calls this before its request and
        /// treats a null, empty or whitespace token as not authenticated.
        /// </summary>
        private async Task<string> GetToken()
            => await GetKoToken.GetAsync(_configuration, _httpClientService, false);
        /// <summary>
        /// Returns the scripts found under /script/{scriptId}, with each Data shifted into
        /// timeZoneId. Throws on a blank token or a non-success status. An empty or missing body
        /// gives an empty list rather than null, and the time-zone lookup is skipped in that case.
        /// </summary>
        public async Task<IEnumerable<ScriptView>> GetAllScriptsAsync(long scriptId, string timeZoneId = "UTC", bool overwriteCache = false)
        {
            using (_logger.MeasureTime("Get All Script"))
            {
                string token = await GetToken();
                if (string.IsNullOrWhiteSpace(token))
                {
                    throw new HttpRequestException("Not authenticated");
                }
                Dictionary<string, string> headers = new Dictionary<string, string> { { "Authorization", $"Bearer {token}" } };
                Dictionary<string, string> queryParams = new() {
                    { "enableApiResponse", "true" }
                };
                // Adds the current local time as a "cache" query value so the URL differs from
                // earlier calls and any cache keyed on the full URL is bypassed; when the flag is
                // false, the same arguments yield the same URL.
                if (overwriteCache)
                {
                    queryParams.Add("cache", DateTime.Now.ToString());
                }
                string url = RequestHelper.BuildUrl($"{_apiUrlBase}/script/{scriptId}", queryParams);
                var result =
                    await _httpClientService.GetRequest<ApiResponse<IEnumerable<ScriptView>>, ApiResponseErrors>(url, headers).ConfigureAwait(false);
                // Only the status code decides success; the body is read afterwards and may still
                // be null on a successful response.
                if (!result.Result.IsSuccessStatusCode)
                {
                    _logger.LogError("Error retrieving Scripts", result.Result);
                    throw new HttpRequestException("Error retrieving Scripts");
                }

                // Copies the body into a list so it can be counted and converted in place with
                // ForEach; the null-conditional chain covers a missing Ok or Body.
                List<ScriptView>? data = result.Ok?.Body?.ToList();
                if (data == null || data.Count < 1)
                    return new List<ScriptView>();

                // An ID the host does not know raises TimeZoneNotFoundException, and corrupt
                // system time-zone data raises InvalidTimeZoneException. Both are logged and
                // replaced by UTC, so an unknown or invalid ID does not fail the request. With
                // UTC, the conversion below leaves values unchanged.
                TimeZoneInfo destinationTimeZone;

                // Try to get destination time zone by ID
                try
                {
                    destinationTimeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
                }
                catch (TimeZoneNotFoundException tzEx)
                {
                    _logger.LogError(tzEx, $"TimeZone '{timeZoneId}' not found. Defaulting to UTC.");
                    destinationTimeZone = TimeZoneInfo.Utc;
                }
                catch (InvalidTimeZoneException ex)
                {
                    _logger.LogError(ex, $"Invalid TimeZone '{timeZoneId}'. Defaulting to UTC.");
                    destinationTimeZone = TimeZoneInfo.Utc;
                }

                // Convert time zone of each item's date
                data.ForEach(i =>
                {
                    // Convert from UTC to the specified time zone
                    i.Data = TimeZoneInfo.ConvertTimeFromUtc(i.Data, destinationTimeZone);
                });

                // The items were rewritten in place: for example, a Data of 10:00 in a zone at
                // UTC+2 becomes 12:00. ConvertTimeFromUtc treats an Unspecified kind as UTC and
                // throws for a Local one.
                return data ?? new List<ScriptView>();
            }
        }
        /// <summary>
        /// Fetches one script at /script/{storeId}/{scriptId}, following the same token,
        /// cache-busting and status rules as GetAllScriptsAsync. A successful response without a
        /// body yields a new, default ScriptView instead of null, and no conversion happens in that
        /// case.
        /// </summary>
        public async Task<ScriptView> GetScriptByIdAsync(long storeId, long scriptId, string timeZoneId = "UTC", bool overwriteCache = false)
        {
            using (_logger.MeasureTime("Get Script"))
            {
                string token = await GetToken();
                if (string.IsNullOrWhiteSpace(token))
                {
                    throw new HttpRequestException("Not authenticated");
                }
                Dictionary<string, string> headers = new Dictionary<string, string> { { "Authorization", $"Bearer {token}" } };
                Dictionary<string, string> queryParams = new() {
                    { "enableApiResponse", "true" }
                };
                if (overwriteCache)
                {
                    queryParams.Add("cache", DateTime.Now.ToString());
                }
                string url = RequestHelper.BuildUrl($"{_apiUrlBase}/script/{storeId}/{scriptId}", queryParams);
                var result =
                    await _httpClientService.GetRequest<ApiResponse<ScriptView>, ApiResponseErrors>(url, headers).ConfigureAwait(false);
                if (!result.Result.IsSuccessStatusCode)
                {
                    _logger.LogError("Error retrieving Stores", result.Result);
                    throw new HttpRequestException("Error retrieving Script");
                }

                TimeZoneInfo destinationTimeZone;

                // Try to get destination time zone by ID
                try
                {
                    destinationTimeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
                }
                catch (TimeZoneNotFoundException tzEx)
                {
                    _logger.LogError(tzEx, $"TimeZone '{timeZoneId}' not found. Defaulting to UTC.");
                    destinationTimeZone = TimeZoneInfo.Utc;
                }
                catch (InvalidTimeZoneException ex)
                {
                    _logger.LogError(ex, $"Invalid TimeZone '{timeZoneId}'. Defaulting to UTC.");
                    destinationTimeZone = TimeZoneInfo.Utc;
                }

                // Convert from UTC to the specified time zone
                if (result.Ok?.Body != null)
                {
                    // Converts only when a body exists, and shifts the value exactly once, so
                    // callers receive Data already in the requested zone and must not convert it
                    // again from UTC.
                    result.Ok.Body.Data = TimeZoneInfo.ConvertTimeFromUtc(result.Ok.Body.Data, destinationTimeZone);
                }

                return result.Ok?.Body ?? new ScriptView();
            }
        }

        /// <summary>
        /// Posts the request to /script/{storeId} and returns the ScriptView parsed from the
        /// success response, with Data exactly as the API sent it. Unlike the read methods, this
        /// applies no time-zone conversion and adds no cache parameter.
        /// </summary>
        public async Task<ScriptView> CreateScriptAsync(long storeId, ScriptRequest request)
        {
            using (_logger.MeasureTime("Create Script"))
            {
                string token = await GetToken();
                if (string.IsNullOrWhiteSpace(token))
                {
                    throw new HttpRequestException("Not authenticated");
                }
                Dictionary<string, string> headers = new Dictionary<string, string> { { "Authorization", $"Bearer {token}" } };
                string url = RequestHelper.BuildUrl($"{_apiUrlBase}/script/{storeId}", new Dictionary<string, string> { 
                    { "enableApiResponse", "true" }
                });
                var result =
                    await _httpClientService.PostRequest<ScriptRequest, ApiResponse<ScriptView>, ApiResponseErrors>(url, request, headers).ConfigureAwait(false);
                if (!result.Result.IsSuccessStatusCode)
                {
                    _logger.LogError("Error creating Script", result.Result);
                    throw new HttpRequestException("Error creating script");
                }
                return result.Ok?.Body;
            }
        }
        /// <summary>
        /// Sends the request with PUT to /script/{storeId}/{scriptId}. The token check and error
        /// handling match CreateScriptAsync, and the returned Data is likewise left unconverted.
        /// </summary>
        public async Task<ScriptView> UpdateScriptAsync(long storeId, long scriptId, ScriptRequest request)
        {
            using (_logger.MeasureTime("Update Script"))
            {
                string token = await GetToken();
                if (string.IsNullOrWhiteSpace(token))
                {
                    throw new HttpRequestException("Not authenticated");
                }
                Dictionary<string, string> headers = new Dictionary<string, string> { { "Authorization", $"Bearer {token}" } };
                string url = RequestHelper.BuildUrl($"{_apiUrlBase}/script/{storeId}/{scriptId}", new Dictionary<string, string> { 
                    { "enableApiResponse", "true" }
                });
                var result =
                    await _httpClientService.PutRequest<ScriptRequest, ApiResponse<ScriptView>, ApiResponseErrors>(url, request, headers).ConfigureAwait(false);
                if (!result.Result.IsSuccessStatusCode)
                {
                    _logger.LogError("Error updating Script", result.Result);
                    throw new HttpRequestException("Error updating script");
                }
                return result.Ok?.Body;
            }
        }

        /// <summary>
        /// Deletes with a response body typed as object, which is never read, so only the status
        /// code matters. A non-success status is logged and reported as false instead of thrown,
        /// while a blank token still throws.
        /// </summary>
        public async Task<bool> DeleteScriptAsync(long storeId, long scriptId)
        {
            using (_logger.MeasureTime("Update Home Edition"))
            {
                string token = await GetToken();
                if (string.IsNullOrWhiteSpace(token))
                {
                    throw new HttpRequestException("Not authenticated");
                }
                Dictionary<string, string> headers = new Dictionary<string, string> { { "Authorization", $"Bearer {token}" } };
                string url = RequestHelper.BuildUrl($"{_apiUrlBase}/script/{storeId}/{scriptId}", new Dictionary<string, string> { 
                    { "enableApiResponse", "true" }
                });
                var result =
                    await _httpClientService.DeleteRequest<ApiResponse<object>, ApiResponseErrors>(url, headers).ConfigureAwait(false);
                if (!result.Result.IsSuccessStatusCode)
                {
                    _logger.LogError("Error updating Home Edition", result.Result);
                    return false;
                }
                // Reached only after a success status, so this returns true.
                return result.Result.IsSuccessStatusCode;
            }
        }
        /// <summary>
        /// Requests one page from /script/{storeId}/paged. It builds the query string by hand
        /// rather than through RequestHelper.BuildUrl, escaping each text value itself. It does not
        /// throw on a failed response: both a failed status and a missing Items list produce an
        /// empty page.
        /// </summary>
        public async Task<PagedResult<ScriptView>> GetPaginatedScripts(
            long storeId, 
            string? keyword = null,
            int pageNumber = 1, 
            int pageSize = 10, 
            string orderByField = "data",
            string orderByDirection = "DESC",
            string timeZoneId = "UTC"
        )
        {
            string token = await GetToken();
            if (string.IsNullOrWhiteSpace(token))
            {
                throw new HttpRequestException("Not authenticated");
            }
            Dictionary<string, string> headers = new Dictionary<string, string> { { "Authorization", $"Bearer {token}" } };

            StringBuilder stringBuilderUrl = new StringBuilder();
            stringBuilderUrl.Append($"{_apiUrlBase}/script/{storeId}/paged");
            // Numeric values need no escaping, while orderByField, orderByDirection and keyword
            // are escaped with Uri.EscapeDataString; a keyword such as "a b&c" is sent as
            // a%20b%26c so it cannot split into extra query pairs.
            Dictionary<string, string> querySettings = new Dictionary<string, string>
            {
                {"pageSize", pageSize.ToString() },
                {"pageNumber", pageNumber.ToString() },
                {"orderByField", Uri.EscapeDataString(orderByField) },
                {"orderByDirection", Uri.EscapeDataString(orderByDirection) },
                {"enableApiResponse", "true" },
            };
            if (!string.IsNullOrWhiteSpace(keyword))
            {
                querySettings.Add("keyword", Uri.EscapeDataString(keyword));
            }
            // Skips any pair whose value is blank, so an empty orderByField or orderByDirection is
            // left out of the URL rather than sent empty. The separator is "?" while the URL built
            // so far has none and "&" afterwards, giving with the defaults something like
            // .../script/7/paged?pageSize=10&pageNumber=1&orderByField=data and so on.
            foreach (KeyValuePair<string, string> setting in querySettings.Where(kv => !string.IsNullOrWhiteSpace(kv.Value)))
            {
                stringBuilderUrl.Append(stringBuilderUrl.ToString().Contains("?") ? "&" : "?");
                stringBuilderUrl.Append($"{setting.Key}={setting.Value}");
            }
            string url = stringBuilderUrl.ToString();
            var result =
                await _httpClientService.GetRequest<ApiResponse<PagedResult<ScriptView>>, ApiResponseErrors>(url, headers).ConfigureAwait(false);
            // The fallback page echoes the requested pageNumber and pageSize, with no items,
            // TotalItems 0 and PagesPerSet 5. The same shape is returned below when the body has
            // no Items list.
            if (!result.Result.IsSuccessStatusCode)
            {
                _logger.LogError(new Exception("Error on GetPaginatedScripts"), "Error on GetPaginatedScripts", result.Result);
                return new PagedResult<ScriptView>
                {
                    CurrentPage = pageNumber,
                    Items = new List<ScriptView>(),
                    PageSize = pageSize,
                    PagesPerSet = 5,
                    TotalItems = 0
                };
            }
            List<ScriptView>? data = result.Ok?.Body?.Items;
            if (data == null)
            {
                return new PagedResult<ScriptView>
                {
                    CurrentPage = pageNumber,
                    Items = new List<ScriptView>(),
                    PageSize = pageSize,
                    PagesPerSet = 5,
                    TotalItems = 0
                };
            }

            // Time-zone fallback and the in-place UTC conversion follow the same rules as in
            // GetAllScriptsAsync. Only the Items are converted, while paging fields such as
            // TotalItems pass through untouched.
            TimeZoneInfo destinationTimeZone;

            // Try to get destination time zone by ID
            try
            {
                destinationTimeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            }
            catch (TimeZoneNotFoundException tzEx)
            {
                _logger.LogError(tzEx, $"TimeZone '{timeZoneId}' not found. Defaulting to UTC.");
                destinationTimeZone = TimeZoneInfo.Utc;
            }
            catch (InvalidTimeZoneException ex)
            {
                _logger.LogError(ex, $"Invalid TimeZone '{timeZoneId}'. Defaulting to UTC.");
                destinationTimeZone = TimeZoneInfo.Utc;
            }

            // Convert time zone of each item's date
            data.ForEach(i =>
            {
                // Convert from UTC to the specified time zone
                i.Data = TimeZoneInfo.ConvertTimeFromUtc(i.Data, destinationTimeZone);
            });

            // Writes the converted list back onto the body and returns the API's own PagedResult,
            // so its counts and page data come from the server, not from this method.
            result.Ok.Body.Items = data;
            return result.Ok.Body;
        }

    }

}
