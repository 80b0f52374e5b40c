/*
 * StoreService is the client for a remote store API. Each public method gets a bearer token,
 * builds a URL from the configured base address, and sends the call through IHttpClientService. It
 * then checks the HTTP status and unwraps the payload from the ApiResponse envelope's Body. The
 * read methods also shift UTC timestamps into a requested time zone before returning them. Failure
 * handling differs by method: most throw HttpRequestException, create returns null, delete returns
 * false, the paged query returns an empty page, and the two-id configuration lookup returns null
 * on 404. The only shared state is the read-only fields set once in the constructor, so calls can
 * run in any order.
 */
using obrono.lib.helpers.Extensions;
using obrono.lib.helpers.Helpers.General;
using obrono.lib.helpers.Models.Request.Torlelin;
using obrono.lib.helpers.Models.Response;
using obrono.lib.helpers.Services.Interfaces.General;
using obrono.lib.helpers.Services.Interfaces.Torlelin.Store;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection.Metadata;
using System.Text;
using System.Threading.Tasks;

namespace obrono.lib.helpers.Services.Repositories.Torlelin.Store
{
    /// <summary>
    /// Service for interacting with the Store API.
    /// Provides methods to manage stores including creation, retrieval, updating, and deletion.
    /// </summary>
    public class StoreService : IStoreService
    {
        /// <summary>
        /// Root address for every request URL built below, resolved once at construction; each
        /// method appends a path such as /basic or /store/{id} to it.
        /// </summary>
        private readonly string _apiUrlBase;
        /// <summary>
        /// Kept after construction because GetToken passes it to the token helper on every call,
        /// not just when the base URL is resolved.
        /// </summary>
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Every request in this class goes through this service, which returns the raw response
        /// together with the parsed success body and the parsed error body.
        /// </summary>
        private readonly IHttpClientService _httpClientService;
        /// <summary>
        /// Used both to log failures and, through MeasureTime, to time most public methods.
        /// </summary>
        private readonly ILogService<StoreService> _logger;

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the StoreService class.
        /// </summary>
        /// <param name="configuration">The application configuration.</param>
        /// <param name="httpClientService">HTTP client service for API calls.</param>
        /// <param name="logger">Logger for service operations.</param>
        public StoreService(
            IConfiguration configuration,
            IHttpClientService httpClientService,
            ILogService<StoreService> logger)
        {
            _configuration = configuration;
            // The base URL is read from configuration under the "api-store" key through the
            // helper, so changing that key changes the target for every method here.
            _apiUrlBase =  UrlBaseApiHelper.GetBaseApiUrl(_configuration, "api-store");
            _httpClientService = httpClientService;
            _logger = logger;
        }

        #endregion

        #region Get
        /// <summary>
        /// Fetches a fresh token on each public call, since this class stores no token; an empty or
        /// whitespace result is treated by every caller as not authenticated.
        /// </summary>
        private async Task<string> GetToken()
        {
            return await GetKoToken.GetAsync(_configuration, _httpClientService);
        }

        /// <summary>
        /// Retrieves all store records from the API.
        /// </summary>
        /// <returns>Collection of StoreView objects, empty if none are found</returns>
        public async Task<IEnumerable<StoreView>> GetAllStoresAsync(string timeZoneId = "UTC")
        {
            // The timing scope ends when the using block exits, so it also covers the token fetch
            // and any exception thrown inside.
            using (_logger.MeasureTime("Get All Stores"))
            {
                var storedToken = await GetToken();

                // Checked before any request is sent, so no anonymous call reaches the API; the
                // same guard is repeated at the start of every public method.
                if (string.IsNullOrWhiteSpace(storedToken)) { throw new HttpRequestException("Not authenticated"); }

                // The token is sent as a standard bearer Authorization header; a new dictionary is
                // built per call.
                var headers = new Dictionary<string, string>{{ "Authorization", $"Bearer {storedToken}" }};
                // The enableApiResponse=true query flag goes with parsing the reply as
                // ApiResponse<T>, whose Body holds the actual store list.
                string url = $"{_apiUrlBase}/basic?enableApiResponse=true";

                // The deconstructed tuple gives the raw HttpResponseMessage, the parsed success
                // envelope and the parsed ApiResponseErrors; only the first two are read here.
                var (response, result, error) = await _httpClientService
                    .GetRequest<ApiResponse<IEnumerable<Models.Response.StoreView>>, ApiResponseErrors>(url, headers)
                    .ConfigureAwait(false);

                // Any non-2xx status is logged and then turned into an exception, so callers never
                // get a partial list from a failed call.
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogError("Error retrieving Stores",response);
                    throw new HttpRequestException("Error retrieving Stores");
                }

                // Materialised into a List so the timestamps can be rewritten in place with
                // ForEach; a missing envelope or Body gives null.
                var lstStore = result?.Body?.ToList();

                // A null or empty list returns early, before the time zone is looked up, so an
                // invalid timeZoneId is not logged in that case.
                if (lstStore == null || lstStore.Count < 1) return new List<StoreView>();

                // Convert timestamps to the specified time zone
                TimeZoneInfo destinationTimeZone;
                // Which ids FindSystemTimeZoneById recognises depends on the host's time zone
                // data; an unknown or corrupt zone falls back to UTC, so the conversion below
                // leaves times unchanged.
                try
                {
                    destinationTimeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
                }
                catch (TimeZoneNotFoundException ex)
                {
                    _logger.LogError(ex, $"TimeZone '{timeZoneId}' not found. Defaulting to UTC.");
                    destinationTimeZone = TimeZoneInfo.Utc;
                }
                catch (InvalidTimeZoneException ex)
                {
                    _logger.LogError(ex, $"Invalid TimeZone '{timeZoneId}'. Defaulting to UTC.");
                    destinationTimeZone = TimeZoneInfo.Utc;
                }

                // Convert timestamps for each store
                lstStore.ForEach(i =>
                {
                    // ConvertTimeFromUtc treats an Unspecified-kind value as UTC; for example,
                    // 12:00 becomes 09:00 for a zone three hours behind UTC. Each StoreView object
                    // is changed in place.
                    i.CreateTimestamp = TimeZoneInfo.ConvertTimeFromUtc(i.CreateTimestamp, destinationTimeZone);
                    i.UpdateTimestamp = TimeZoneInfo.ConvertTimeFromUtc(i.UpdateTimestamp, destinationTimeZone);
                });

                // The list cannot be null here because of the earlier early return, so the
                // converted list itself is returned.
                return lstStore ?? new List<StoreView>();
            }
        }

        /// <summary>
        /// Retrieves a specific Store by its unique identifier.
        /// </summary>
        /// <param name="storeId">The unique identifier of the Store to retrieve.</param>
        /// <returns>Store object, or an empty StoreView if the API returns no body</returns>
        public async Task<StoreView?> GetStoreByIdAsync(long storeId, string timeZoneId = "UTC")
        {
            using (_logger.MeasureTime("Get Store"))
            {
                var storedToken = await GetToken();

                if (string.IsNullOrWhiteSpace(storedToken)) { throw new HttpRequestException("Not authenticated"); }

                var headers = new Dictionary<string, string>{{ "Authorization", $"Bearer {storedToken}" }};
                // Single-store reads use the /store/{id} path, while list and delete use /basic.
                string url = $"{_apiUrlBase}/store/{storeId}?enableApiResponse=true";

                var (response, result, error) = await _httpClientService
                    .GetRequest<ApiResponse<StoreView>, ApiResponseErrors>(url, headers)
                    .ConfigureAwait(false);

                // A 404 is not handled separately here; it counts as a failure like any other
                // non-success status and throws.
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogError("Error retrieving Stores", response);
                    throw new HttpRequestException("Error retrieving Stores");
                }

                // The zone is resolved even when the body turns out to be null, so a bad
                // timeZoneId is logged in that case too.
                TimeZoneInfo destinationTimeZone;
                try
                {
                    destinationTimeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
                }
                catch (TimeZoneNotFoundException ex)
                {
                    _logger.LogError(ex, $"TimeZone '{timeZoneId}' not found. Defaulting to UTC.");
                    destinationTimeZone = TimeZoneInfo.Utc;
                }
                catch (InvalidTimeZoneException ex)
                {
                    _logger.LogError(ex, $"Invalid TimeZone '{timeZoneId}'. Defaulting to UTC.");
                    destinationTimeZone = TimeZoneInfo.Utc;
                }

                // The body is converted in place before the return below. The conversion runs
                // whenever the call succeeded with a body.
                if (result?.Body != null)
                {
                    result.Body.CreateTimestamp = TimeZoneInfo.ConvertTimeFromUtc(
                        result.Body.CreateTimestamp, destinationTimeZone);
                    result.Body.UpdateTimestamp = TimeZoneInfo.ConvertTimeFromUtc(
                        result.Body.UpdateTimestamp, destinationTimeZone);
                }

                // A success with no body yields a new default StoreView, so callers get a non-null
                // object even though the signature allows null.
                return result?.Body ?? new StoreView();
            }
        }

        /// <summary>
        /// Creates a new Store with the provided information.
        /// </summary>
        /// <param name="request">The Store information to create</param>
        /// <returns>Created Store object with generated ID, null if creation fails</returns>
        public async Task<StoreView?> CreateStoreAsync(CreateStoreRequest request)
        {
            using (_logger.MeasureTime("Create Store"))
            {
                var storedToken = await GetToken();

                if (string.IsNullOrWhiteSpace(storedToken)) { throw new HttpRequestException("Not authenticated"); }

                var headers = new Dictionary<string, string>{{ "Authorization", $"Bearer {storedToken}" }};
                // Creation posts the request to /store, and the API's envelope carries the created
                // StoreView back.
                string url = $"{_apiUrlBase}/store?enableApiResponse=true";

                var (response, result, error) = await _httpClientService
                    .PostRequest<CreateStoreRequest, ApiResponse<StoreView>, ApiResponseErrors>(url, request, headers)
                    .ConfigureAwait(false);

                // Unlike update, a failed create logs and returns null instead of throwing, so
                // callers must check for null.
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogError("Error creating Home Edition", response);
                    return null;
                }

                // A success whose envelope has no Body also returns null, so null covers both
                // failure and an empty reply.
                return result?.Body;
            }
        }

        /// <summary>
        /// Updates an existing Store with new information.
        /// </summary>
        /// <param name="request">The Store information to update (must include ID)</param>
        /// <returns>Updated Store object</returns>
        public async Task<StoreRequest?> UpdateStoreAsync(StoreRequest request)
        {
            using (_logger.MeasureTime("Update Store"))
            {
                var storedToken = await GetToken();

                if (string.IsNullOrWhiteSpace(storedToken)) { throw new HttpRequestException("Not authenticated"); }

                var headers = new Dictionary<string, string>{{ "Authorization", $"Bearer {storedToken}" }};
                // Updates go to /store/save as a POST, and the reply is parsed as the same
                // StoreRequest shape that was sent.
                string url = $"{_apiUrlBase}/store/save?enableApiResponse=true";

                var (response, result, error) = await _httpClientService
                    .PostRequest<StoreRequest, ApiResponse<StoreRequest>, ApiResponseErrors>(url, request, headers)
                    .ConfigureAwait(false);

                // A failed update throws, so a returned null only means the API reported success
                // without a Body.
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogError("Error updating Store", response);
                    throw new HttpRequestException($"Error updating Store");
                }

                return result?.Body;
            }
        }

        /// <summary>
        /// Deletes a Store by its unique identifier.
        /// </summary>
        /// <param name="storeId">The unique identifier of the Store to delete</param>
        /// <returns>True if deletion was successful, false otherwise</returns>
        public async Task<bool> DeleteStoreAsync(long storeId)
        {
            using (_logger.MeasureTime("Delete Store"))
            {
                var storedToken = await GetToken();

                // The same authentication guard as the other methods, written without braces.
                if (string.IsNullOrWhiteSpace(storedToken)) throw new HttpRequestException("Not authenticated");

                var headers = new Dictionary<string, string>{{ "Authorization", $"Bearer {storedToken}" }};

                // Deletion targets /basic/{id}, the same prefix the list endpoint uses.
                string url = $"{_apiUrlBase}/basic/{storeId}?enableApiResponse=true";

                // Only the status is used; the body type string and the parsed error are not read.
                var (response, result, error) = await _httpClientService
                    .DeleteRequest<string, ApiResponseErrors>(url, headers)
                    .ConfigureAwait(false);

                // Failure is reported as false and logged, with no exception.
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogError("Error DeleteStoreAsync", response);
                    return false;
                }

                // Reaching this line means the status check above passed, so the method returns
                // true.
                return response.IsSuccessStatusCode;
            }
        }

        /// <summary>
        /// Retrieves a paginated list of Stores based on filter criteria.
        /// </summary>
        /// <param name="storeId">Filter by Store ID (optional).</param>
        /// <param name="keyword">Search keyword for filtering by name (optional).</param>
        /// <param name="pageNumber">Page number (1-based).</param>
        /// <param name="pageSize">Number of items per page.</param>
        /// <param name="orderByField">Field to sort by.</param>
        /// <param name="orderByDirection">Sort direction (ASC or DESC).</param>
        /// <param name="timeZoneId">Time zone for converting UTC timestamps (default: "UTC").</param>
        /// <returns>PagedResult containing Store records.</returns>
        public async Task<PagedResult<StoreView>> GetPaginatedStores(
            long? storeId = null,
            string? keyword = null,
            int pageNumber = 1,
            int pageSize = 10,
            string? orderByField = "updateTimestamp",
            string? orderByDirection = "DESC",
            string? timeZoneId = "UTC")
        {
            // Stays null unless a positive id is given, which tells the called method to apply no
            // id filter.
            List<long> lstIds = null;

            // A null, zero or negative id means no filter; for example, storeId 42 becomes the
            // array [42], while storeId 0 sends null.
            if(storeId != null && storeId > 0)
            {
                lstIds = new List<long> { storeId.Value };
            }

            // All other arguments pass through unchanged, so both paging methods share one request
            // and conversion path.
            return await GetPaginatedStoresByIds(lstIds?.ToArray(), keyword, pageNumber, pageSize, orderByField, orderByDirection, timeZoneId);
        }

        /// <summary>
        /// Retrieves a paginated list of Stores based on a list of Store IDs and optional filter criteria.
        /// </summary>
        /// <param name="storeIds">Optional array of Store IDs to filter the results. If null, no ID filtering is applied.</param>
        /// <param name="keyword">Optional search keyword for filtering by name.</param>
        /// <param name="pageNumber">Page number (1-based), default is 1.</param>
        /// <param name="pageSize">Number of items per page, default is 10.</param>
        /// <param name="orderByField">Field to sort by, default is "updateTimestamp".</param>
        /// <param name="orderByDirection">Sort direction ("ASC" or "DESC"), default is "DESC".</param>
        /// <param name="timeZoneId">Time zone for converting UTC timestamps (default: "UTC").</param>
        /// <returns>PagedResult containing Store records matching the specified criteria.</returns>
        /// <exception cref="HttpRequestException">Thrown when not authenticated.</exception>
        public async Task<PagedResult<StoreView>> GetPaginatedStoresByIds(
            long[]? storeIds = null,
            string? keyword = null,
            int pageNumber = 1,
            int pageSize = 10,
            string? orderByField = "updateTimestamp",
            string? orderByDirection = "DESC",
            string? timeZoneId = "UTC")
        {
            // This method has no MeasureTime scope, unlike the other public methods.
            var storedToken = await GetToken();

            if (string.IsNullOrWhiteSpace(storedToken))
                throw new HttpRequestException("Not authenticated");

            // Same bearer header as the other methods; the trailing comma in the initializer is
            // allowed in C#.
            var headers = new Dictionary<string, string>
        {
            { "Authorization", $"Bearer {storedToken}" },   
        };

            // The path has no query string yet; the loop below appends the parameters.
            string url = new StringBuilder()
                .Append($"{_apiUrlBase}/basic/pagedByStoreIds")
                .ToString();

            // Add general query parameters using a foreach loop
            var queryParams = new Dictionary<string, string?>

        {
            { "pageSize", pageSize.ToString() },
            { "pageNumber", pageNumber.ToString() },
            { "orderBy", Uri.EscapeDataString(orderByField ?? "") },
            { "orderDirection", Uri.EscapeDataString(orderByDirection ?? "") },
            { "enableApiResponse", "true" }
        };
            // The keyword is added only when it has visible characters, and it is URL-escaped; for
            // example, "a b" is sent as "a%20b".
            if (!string.IsNullOrWhiteSpace(keyword))
            {
                queryParams.Add("keyword", Uri.EscapeDataString(keyword)); 
            }

            // Empty values are dropped, so a null orderByField escapes to "" and leaves out
            // orderBy. With the defaults the URL ends with
            // ?pageSize=10&pageNumber=1&orderBy=updateTimestamp&orderDirection=DESC&enableApiResponse=true.
            foreach (var param in queryParams.Where(kv => !string.IsNullOrWhiteSpace(kv.Value)))
            {
                // The first parameter gets "?" and every later one gets "&", decided by whether
                // the URL already contains a question mark.
                url += url.ToString().Contains("?") ? "&" : "?";
                url += $"{param.Key}={param.Value}";
            }

           // The id filter is sent as the POST body rather than in the query string; null is sent
           // when no ids were given.
           var (response, result, error) = await _httpClientService
                .PostRequest<long[], ApiResponse<PagedResult<StoreView>>, ApiResponseErrors>(url, storeIds, headers)
                .ConfigureAwait(false);

            // A failed call returns an empty page that echoes the requested page number and size,
            // with PagesPerSet 5, instead of throwing.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError(new Exception($"Error on GetPostsPaginatedAsync"), "Error on GetPostsPaginatedAsync", response);
                return new PagedResult<StoreView>
                {
                    CurrentPage = pageNumber,
                    Items = new List<StoreView>(),
                    PageSize = pageSize,
                    PagesPerSet = 5, 
                    TotalItems = 0
                };
            }

            // A successful reply with no envelope, Body or Items gets the same empty-page shape as
            // a failed call.
            var lstItems = result?.Body?.Items;
            if (lstItems is null)
            {
                return new PagedResult<StoreView>
                {
                    CurrentPage = pageNumber,
                    Items = new List<StoreView>(),
                    PageSize = pageSize,
                    PagesPerSet = 5,
                    TotalItems = 0
                };
            }

            TimeZoneInfo destinationTimeZone;
            try
            {
                // A null timeZoneId is not handled by the catch blocks below;
                // FindSystemTimeZoneById throws ArgumentNullException for it.
                destinationTimeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            }
            catch (TimeZoneNotFoundException ex)
            {
                _logger.LogError(ex, $"TimeZone '{timeZoneId}' not found. Defaulting to UTC.");
                destinationTimeZone = TimeZoneInfo.Utc;
            }
            catch (InvalidTimeZoneException ex)
            {
                _logger.LogError(ex, $"Invalid TimeZone '{timeZoneId}'. Defaulting to UTC.");
                destinationTimeZone = TimeZoneInfo.Utc;
            }

            // Convert timestamps for each store
            lstItems.ForEach(i =>
            {
                // The conversion rewrites each item in place, with the same rules and example as
                // in GetAllStoresAsync.
                i.CreateTimestamp = TimeZoneInfo.ConvertTimeFromUtc(i.CreateTimestamp, destinationTimeZone);
                i.UpdateTimestamp = TimeZoneInfo.ConvertTimeFromUtc(i.UpdateTimestamp, destinationTimeZone);
            });

            result.Body.Items = lstItems; 
            // Returns the server's paged body, so TotalItems, page data and other counts are as
            // the API sent them; only the item timestamps are changed.
            return result?.Body;
        }

        /// <summary>
        /// Loads the configuration for one store. Unlike the store reads, it converts a timestamp
        /// only when the property exists on ConfigurationView and its value is a DateTime of Utc
        /// kind.
        /// </summary>
        public async Task<ConfigurationView> GetConfigurationByIdStoreAsync(long storeId, string timeZoneId = "UTC")
        {
            using (_logger.MeasureTime("Get Configuration"))
            {
                var storedToken = await GetToken();

                if (string.IsNullOrWhiteSpace(storedToken)) { throw new HttpRequestException("Not authenticated"); }

                var headers = new Dictionary<string, string>{{ "Authorization", $"Bearer {storedToken}" }};
                string url = $"{_apiUrlBase}/configuration/{storeId}?enableApiResponse=true";

                var (response, result, error) = await _httpClientService
                    .GetRequest<ApiResponse<ConfigurationView>, ApiResponseErrors>(url, headers)
                    .ConfigureAwait(false);

                // Any non-success status, including 404, throws here; the two-id overload below
                // handles 404 separately.
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogError("Error retrieving Configuration: {@Result}", response);
                    throw new HttpRequestException("Error retrieving Configuration");
                }

                try
                {
                    // The lookup sits inside the try, so an unknown zone skips conversion and the
                    // timestamps keep their received values.
                    var destinationTimeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);

                    if (result?.Body != null)
                    {
                        var config = result.Body;
                        // Use reflection to dynamically update DateTime properties if they exist
                        var createTimestampProp = config.GetType().GetProperty("CreateTimestamp");
                        var updateTimestampProp = config.GetType().GetProperty("UpdateTimestamp");

                        // Reflection finds the properties by name; a missing property gives null
                        // and skips the step, and a value with Local or Unspecified kind is left
                        // as it is.
                        if (createTimestampProp?.GetValue(config) is DateTime createTimestamp && createTimestamp.Kind == DateTimeKind.Utc)
                        {
                            createTimestampProp.SetValue(config,
                                TimeZoneInfo.ConvertTimeFromUtc(createTimestamp, destinationTimeZone));
                        }

                        if (updateTimestampProp?.GetValue(config) is DateTime updateTimestamp && updateTimestamp.Kind == DateTimeKind.Utc)
                        {
                            updateTimestampProp.SetValue(config,
                                TimeZoneInfo.ConvertTimeFromUtc(updateTimestamp, destinationTimeZone));
                        }
                    }
                }
                catch (TimeZoneNotFoundException ex)
                {
                    // The doubled braces leave a literal {TimeZoneId} placeholder in the message,
                    // and timeZoneId is passed as its argument.
                    _logger.LogError(ex, $"TimeZone '{{TimeZoneId}}' not found. Defaulting to UTC.", timeZoneId);
                }
                catch (InvalidTimeZoneException ex)
                {
                    _logger.LogError(ex, $"Invalid TimeZone '{{TimeZoneId}}'. Defaulting to UTC.", timeZoneId);
                }

                // A success with no Body returns a new default ConfigurationView rather than null.
                return result?.Body ?? new ConfigurationView();
            }
        }

        /// <summary>
        /// Retrieves a specific configuration of a Store.
        /// </summary>
        /// <param name="storeId">The unique identifier of the Store.</param>
        /// <param name="configurationId">The unique identifier of the configuration.</param>
        /// <param name="timeZoneId">Time zone for converting UTC timestamps (default: "UTC").</param>
        /// <returns>Configuration object, null if it does not exist</returns>
        public async Task<ConfigurationView?> GetConfigurationByIdAsync(long storeId, long configurationId, string timeZoneId = "UTC")
        {
            using (_logger.MeasureTime("Get Configuration"))
            {
                var storedToken = await GetToken();

                if (string.IsNullOrWhiteSpace(storedToken)) { throw new HttpRequestException("Not authenticated"); }

                var headers = new Dictionary<string, string>{{ "Authorization", $"Bearer {storedToken}" }};
                string url = $"{_apiUrlBase}/configuration/{storeId}/{configurationId}?enableApiResponse=true";

                var (response, result, error) = await _httpClientService
                    .GetRequest<ApiResponse<ConfigurationView>, ApiResponseErrors>(url, headers)
                    .ConfigureAwait(false);

                // A 404 is the only status that returns null, and null is never returned on
                // success, so callers can treat null as not found.
                if (!response.IsSuccessStatusCode && response.StatusCode == HttpStatusCode.NotFound)
                {
                    _logger.LogError("Configuration not found: {@Result}", response);
                    return null;
                }

                // Any other failure status is logged, and the method then throws after reading the
                // response body.
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogError("Error retrieving Configuration: {@Result}", response);
                    // The raw body is read only to build the exception message; for example, a 500
                    // gives "Status code: InternalServerError - Message" followed by that text.
                    var content = await response.Content.ReadAsStringAsync();
                    throw new ApplicationException($"Status code: {response.StatusCode} - Message {content}");
                }

                try
                {
                    // Same timestamp conversion as GetConfigurationByIdStoreAsync: only Utc-kind
                    // values are shifted, and an unknown zone leaves them unchanged.
                    var destinationTimeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);

                    if (result?.Body != null)
                    {
                        var config = result.Body;
                        // Use reflection to dynamically update DateTime properties if they exist
                        var createTimestampProp = config.GetType().GetProperty("CreateTimestamp");
                        var updateTimestampProp = config.GetType().GetProperty("UpdateTimestamp");

                        if (createTimestampProp?.GetValue(config) is DateTime createTimestamp && createTimestamp.Kind == DateTimeKind.Utc)
                        {
                            createTimestampProp.SetValue(config,
                                TimeZoneInfo.ConvertTimeFromUtc(createTimestamp, destinationTimeZone));
                        }

                        if (updateTimestampProp?.GetValue(config) is DateTime updateTimestamp && updateTimestamp.Kind == DateTimeKind.Utc)
                        {
                            updateTimestampProp.SetValue(config,
                                TimeZoneInfo.ConvertTimeFromUtc(updateTimestamp, destinationTimeZone));
                        }
                    }
                }
                catch (TimeZoneNotFoundException ex)
                {
                    // Here the message is a plain template string, so {TimeZoneId} is filled from
                    // the argument that follows.
                    _logger.LogError(ex, "TimeZone '{TimeZoneId}' not found. Defaulting to UTC.", timeZoneId);
                }
                catch (InvalidTimeZoneException ex)
                {
                    _logger.LogError(ex, "Invalid TimeZone '{TimeZoneId}'. Defaulting to UTC.", timeZoneId);
                }

                // A success with no Body returns a new default ConfigurationView, so a missing
                // body is not mistaken for the 404 null.
                return result?.Body ?? new ConfigurationView();
            }
        }

        /// <summary>
        /// Updates the configuration of a Store.
        /// </summary>
        /// <param name="request">The configuration to update (must include store and configuration IDs)</param>
        /// <returns>Updated configuration object</returns>
        public async Task<ConfigurationRequest?> UpdateConfigurationAsync(ConfigurationRequest request)
        {
            using (_logger.MeasureTime("Update Configuration"))
            {
                // The token is fetched before the request is checked, so with no token a null
                // request throws HttpRequestException rather than ArgumentNullException.
                var storedToken = await GetToken();

                if (string.IsNullOrWhiteSpace(storedToken)) { throw new HttpRequestException("Not authenticated"); }

                if (request == null)
                {
                    throw new ArgumentNullException(nameof(request), "Configuration request cannot be null");
                }

                // Both ids become URL path segments, so a zero or negative value is rejected
                // before any request is sent.
                if (request.IdLoja <= 0 || request.IdConfiguracao <= 0)
                {
                    throw new ArgumentException("IdLoja and IdConfiguracao must be provided and greater than zero.");
                }

                var headers = new Dictionary<string, string>{{ "Authorization", $"Bearer {storedToken}" }};
                // The store id and configuration id are placed in the path and are also sent
                // inside the request body.
                string url = $"{_apiUrlBase}/configuration/{request.IdLoja}/{request.IdConfiguracao}?enableApiResponse=true";

                // Configuration updates use PUT, while store updates use a POST to /store/save.
                var (response, result, error) = await _httpClientService
                    .PutRequest<ConfigurationRequest, ApiResponse<ConfigurationRequest>, ApiResponseErrors>(url, request, headers)
                    .ConfigureAwait(false);

                // A failed update logs the response and throws, so a returned null only means the
                // API sent no Body.
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogError("Error updating Configuration: {@Result}", response);
                    throw new HttpRequestException("Error updating Configuration");
                }

                return result?.Body;
            }
        }
        #endregion
    }
}
