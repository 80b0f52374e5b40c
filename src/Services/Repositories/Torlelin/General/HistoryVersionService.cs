/*
 * Reads and stores saved versions of store items through a remote history-version HTTP API. Each
 * call first gets a bearer token through GetToken, then uses the URL built from the base, storeId,
 * itemType and itemId. A GET reads the list of versions, and a POST stores the item serialized to
 * JSON. Each call runs inside the logger's MeasureTime scope.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Http;
using obrono.lib.helpers.Models.Response.Torlelin;
using obrono.lib.helpers.Services.Interfaces.Torlelin.General;
using obrono.lib.helpers.Models.Response;
using obrono.lib.helpers.Models.Request.Torlelin;
using obrono.lib.helpers.Services.Interfaces.General;
using obrono.lib.helpers.Services.Interfaces.General.Cache;
using IMemoryCacheService = obrono.lib.helpers.Services.Interfaces.General.Cache.IMemoryCacheService;
using obrono.lib.helpers.Helpers.General;
using obrono.lib.helpers.General;

namespace obrono.lib.helpers.Services.Repositories.Torlelin.General
{
    public class HistoryVersionService : IHistoryVersionService
    {
        private readonly string _connectionString;
        private readonly IConfiguration _configuration;
        private readonly ILogService<HistoryVersionService> _logger;
        private readonly IHttpClientService _httpClientService;
        private readonly IMemoryCacheService _memoryCacheService;

        private readonly string _urlBase;

        public HistoryVersionService(IConfiguration configuration, ILogService<HistoryVersionService> logger, IHttpClientService httpClientService, IMemoryCacheService memoryCacheService)
        {
            _configuration = configuration;
            _connectionString = configuration["Program:PostgresqlConnection"];
            _logger = logger;
            _httpClientService = httpClientService;
            _memoryCacheService = memoryCacheService;
            // The base URL is resolved once from configuration under the name api-history-version
            // and reused by every request.
            _urlBase = UrlBaseApiHelper.GetBaseApiUrl(_configuration, "api-history-version");
        }

        private async Task<string> GetToken()
        {
            return await GetKoToken.GetAsync(_configuration, _httpClientService);
        }

        /// <summary>
        /// Has three outcomes: null when the API answers with an error status (after logging it),
        /// an empty list when the body holds no versions, and the versions otherwise. A blank token
        /// throws HttpRequestException before any request is sent.
        /// </summary>
        public async Task<List<HistoryVersionView>> GetAsync(long storeId, string itemType, long itemId)
        {
            using (_logger.MeasureTime("Get Versions", storeId.ToString(), itemType, itemId.ToString()))
            {
                var token = await GetToken();

                if (string.IsNullOrWhiteSpace(token))
                {
                    throw new HttpRequestException("Not authenticated");
                }

                var headers = new Dictionary<string, string>
                {
                    {"Authorization", $"Bearer {token}"}
                };

                var queryParams = new Dictionary<string, string>
                {
                    {"enableApiResponse", "true"}
                };

                // enableApiResponse=true is sent as a query parameter, and the reply is read as an
                // ApiResponse wrapper whose Body holds the list.
                var url = RequestHelper.BuildUrl($"{_urlBase}/version/{storeId}/{itemType}/{itemId}", queryParams);

                var (response, result, _) = await _httpClientService.GetRequest<ApiResponse<List<HistoryVersionView>>, ApiResponseErrors>(url, headers).ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogError(new Exception("Error on get version"), "Error on get version", response);
                    return null;
                }

                var versions = result?.Body?.ToList();

                if (versions == null || versions.Count == 0)
                {
                    return new List<HistoryVersionView>();
                }

                return versions;
            }
        }

        /// <summary>
        /// Posts the item as a new version and returns the long value from the response body, or 0
        /// when the body is missing. An error status throws HttpRequestException, whose message
        /// joins the API's error descriptions with commas, or says Undefined when there are none.
        /// </summary>
        public async Task<long> SaveAsync(long storeId, long userId, string itemType, long itemId, object item)
        {
            using (_logger.MeasureTime("Save Version"))
            {
                var token = await GetToken();

                var headers = new Dictionary<string, string>
                {
                    {"Authorization", $"Bearer {token}"}
                };

                // CreateTimestamp is taken in UTC at the time of the call, and the item is
                // serialized with Newtonsoft.Json.
                var request = new HistoryVersionRequest
                {
                    ItemType = itemType,
                    ItemId = itemId,
                    CreateTimestamp = DateTime.UtcNow,
                    ItemOldJsonData = Newtonsoft.Json.JsonConvert.SerializeObject(item),
                    StoreId = storeId,
                    UserId = userId
                };

                var (response, result, errors) = await _httpClientService.PostRequest<HistoryVersionRequest, ApiResponse<long>, ApiResponseErrors>($"{_urlBase}/version/{storeId}/{itemType}/{itemId}", request, headers).ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogError("Error creating post", response);
                    throw new HttpRequestException("Error creating post: " + response.ReasonPhrase + ":" + (errors?.Errors != null ? string.Join(",", errors.Errors.Select(s => s.Description)) : "Undefined"));
                }

                return result?.Body ?? 0;
            }
        }

    }
}
