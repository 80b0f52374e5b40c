/*
 * Wraps a remote editorial HTTP API for a store: listing, paging, fetching one item or a tree,
 * creating and updating. Every public method follows the same path: it gets a bearer token through
 * GetToken, builds the Authorization header and a URL under the base address resolved in the
 * constructor, then sends the request through the injected HTTP client service. A non-success
 * status is logged and turned into an HttpRequestException. Otherwise the method returns the Body
 * of the ApiResponse envelope, or null when no envelope came back.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using obrono.lib.helpers.Helpers.General;
using obrono.lib.helpers.General;
using obrono.lib.helpers.Models.Request.Torlelin;
using obrono.lib.helpers.Models.Response;
using obrono.lib.helpers.Models.Response.Torlelin;
using obrono.lib.helpers.Services.Interfaces.General;
using obrono.lib.helpers.Services.Interfaces.General.Cache;
using IMemoryCacheService = obrono.lib.helpers.Services.Interfaces.General.Cache.IMemoryCacheService;
using obrono.lib.helpers.Services.Interfaces.Torlelin.Content;
using Microsoft.Extensions.Configuration;

namespace obrono.lib.helpers.Services.Repositories.Torlelin.Content;

/// <summary>
/// Service for managing Editorial operations.
/// </summary>
public class EditorialService : IEditorialService
{
    private readonly IConfiguration _configuration;
    private readonly ILogService<EditorialService> _logger;
    private readonly IHttpClientService _httpClientService;
    private readonly IMemoryCacheService _memoryCacheService;
    /// <summary>
    /// Assigned once in the constructor; every request URL in this class starts with this value.
    /// </summary>
    private string _urlBaseApi;

    /// <summary>
    /// Initializes a new instance of the <see cref="EditorialService"/> class.
    /// </summary>
    /// <param name="configuration">The configuration instance.</param>
    /// <param name="logger">The logger instance.</param>
    /// <param name="httpClientService">The HTTP client service instance.</param>
    /// <param name="memoryCacheService">The memory cache service instance.</param>
    public EditorialService(
        IConfiguration configuration,
        ILogService<EditorialService> logger,
        IHttpClientService httpClientService,
        IMemoryCacheService memoryCacheService)
    {
        _configuration = configuration;
        _logger = logger;
        _httpClientService = httpClientService;
        _memoryCacheService = memoryCacheService;
        // Resolved only at construction from the configuration under the name "api-editorial", so
        // later configuration changes do not reach an existing instance.
        _urlBaseApi = UrlBaseApiHelper.GetBaseApiUrl(_configuration, "api-editorial");
    }

    /// <summary>
    /// Lists all editorials of a store.
    /// </summary>
    /// <param name="storeId">The store ID.</param>
    /// <param name="pageNumber">The page number for pagination.</param>
    /// <param name="pageSize">The number of items per page.</param>
    /// <returns>A list of editorial items.</returns>
    public async Task<List<EditorialView>?> GetAllEditorialsAsync(
        long storeId,
        bool? active = null,
        int pageNumber = 1,
        int pageSize = 10,
        string orderByField = "updateTimestamp",
        string orderByDirection = "DESC",
        string timeZoneId = "UTC")
    {
        // The scope from MeasureTime is disposed when the block ends. That includes the case where
        // the HttpRequestException below leaves the block, so the measured span covers the token
        // fetch and the HTTP call.
        using (_logger.MeasureTime("List Editorials", storeId.ToString()))
        {
            // A token is requested on every call. If GetToken yields null, the interpolation below
            // produces "Bearer " followed by nothing.
            var token = await GetToken();
            var headers = new Dictionary<string, string> { { "Authorization", $"Bearer {token}" } };
            // storeId is sent both in the path and as a query parameter. For example, storeId 42
            // with active false gives "42" and "False", since bool.ToString capitalises its
            // result.
            var queryParams = new Dictionary<string, string>
            {
                { "storeId", storeId.ToString() },
                { "active", active.HasValue ? active.ToString() : null },
                { "pageNumber", pageNumber.ToString() },
                { "pageSize", pageSize.ToString() },
                { "orderByField", orderByField },
                { "orderByDirection", orderByDirection }
            };
            // Base URL plus "/editorial/{storeId}", with the query parameters passed to
            // RequestHelper.BuildUrl. For storeId 42 the path is ".../editorial/42".
            var url = RequestHelper.BuildUrl($"{_urlBaseApi}/editorial/{storeId}", queryParams);
            // The third element of the returned tuple is discarded; only the HTTP response and the
            // deserialised envelope are used.
            var (resultApi, resultBody, _) = await _httpClientService.GetRequest<ApiResponse<List<EditorialView>>, object>(url, headers).ConfigureAwait(false);
            // Callers get an exception rather than null on an error status, so null below only
            // means a success response with no envelope or no body.
            if (!resultApi.IsSuccessStatusCode)
            {
                _logger.LogError("Error fetching all editorials", resultApi);
                throw new HttpRequestException($"Error fetching all editorials: {resultApi.ReasonPhrase}");
            }
            // The null-conditional returns null when deserialisation produced no envelope, instead
            // of throwing.
            return resultBody?.Body;
        }
    }

    /// <summary>
    /// Get Editorials Paged
    /// </summary>
    /// <param name="storeId">Store Id</param>
    public async Task<PagedResult<EditorialView>?> GetEditorialsPagedAsync(
        long storeId,
        bool? active = null,
        int pageNumber = 1,
        int pageSize = 10,
        string orderByField = "updateTimestamp",
        string orderByDirection = "DESC",
        string timeZoneId = "UTC")
    {
        // Page number and size are passed to MeasureTime as well, so paged calls are measured with
        // their paging values.
        using (_logger.MeasureTime("List Editorials Paged", storeId.ToString(), pageNumber.ToString(), pageSize.ToString()))
        {
            var token = await GetToken();
            var headers = new Dictionary<string, string> { { "Authorization", $"Bearer {token}" } };
            var queryParams = new Dictionary<string, string>
            {
                { "storeId", storeId.ToString() },
                { "active", active.HasValue ? active.ToString() : null },
                { "pageNumber", pageNumber.ToString() },
                { "pageSize", pageSize.ToString() },
                { "orderByField", orderByField },
                { "orderByDirection", orderByDirection }
            };
            // Same query as GetAllEditorialsAsync, but the "/paged/" segment selects an endpoint
            // whose body is a PagedResult instead of a plain list.
            var url = RequestHelper.BuildUrl($"{_urlBaseApi}/editorial/paged/{storeId}", queryParams);
            var (resultApi, resultBody, _) = await _httpClientService.GetRequest<ApiResponse<PagedResult<EditorialView>>, object>(url, headers).ConfigureAwait(false);
            if (!resultApi.IsSuccessStatusCode)
            {
                _logger.LogError("Error fetching paginated editorials", resultApi);
                throw new HttpRequestException($"Error fetching paginated editorials: {resultApi.ReasonPhrase}");
            }
            return resultBody?.Body;
        }
    }

    /// <summary>
    /// Gets an Editorial by its ID.
    /// </summary>
    /// <param name="storeId">Store ID</param>
    /// <param name="editorialId">Editorial ID</param>
    public async Task<EditorialView?> GetEditorialByIdAsync(long storeId, long editorialId, string timeZoneId = "UTC")
    {
            // Both ids are passed to the measurement scope, matching the two path segments used
            // below.
            using (_logger.MeasureTime("Get Editorial By Id", storeId.ToString(), editorialId.ToString()))
            {
                var token = await GetToken();
                var headers = new Dictionary<string, string> { { "Authorization", $"Bearer {token}" } };
                // No query string is built here; the item is addressed only by store and editorial
                // id in the path, e.g. ".../editorial/42/7".
                var url = $"{_urlBaseApi}/editorial/{storeId}/{editorialId}";
                var (resultApi, resultBody, _) = await _httpClientService.GetRequest<ApiResponse<EditorialView>, object>(url, headers).ConfigureAwait(false);
                if (!resultApi.IsSuccessStatusCode)
                {
                    _logger.LogError("Error fetching editorial by ID", resultApi);
                    throw new HttpRequestException($"Error fetching editorial by ID: {resultApi.ReasonPhrase}");
                }
                return resultBody?.Body;
            }
    }
    
    /// <summary>
    /// Fetches the editorial tree for a store as a list; the store id is the only value sent, as a
    /// path segment.
    /// </summary>
    public async Task<List<EditorialView>?> GetEditorialTreeAsync(long storeId, string timeZoneId = "UTC")
    {
        // Same flow as the other reads: token, header, GET, status check, then the body of the
        // envelope.
        using (_logger.MeasureTime("Get Editorial Tree", storeId.ToString()))
        {
            var token = await GetToken();
            var headers = new Dictionary<string, string> { { "Authorization", $"Bearer {token}" } };
            var url = $"{_urlBaseApi}/editorial/tree/{storeId}";
            var (resultApi, resultBody, _) = await _httpClientService.GetRequest<ApiResponse<List<EditorialView>>, object>(url, headers).ConfigureAwait(false);
            if (!resultApi.IsSuccessStatusCode)
            {
                _logger.LogError("Error fetching editorial tree", resultApi);
                throw new HttpRequestException($"Error fetching editorial tree: {resultApi.ReasonPhrase}");
            }
            return resultBody?.Body;
        }
    }

    /// <summary>
    /// Creates a new Editorial Item
    /// </summary>
    /// <param name="storeId">Store ID</param>
    /// <param name="request">Editorial model information</param>
    public async Task<EditorialView?> CreateEditorialAsync(long storeId, EditorialRequest request)
    {
        // Unlike the other methods, this scope receives no store id, so create calls are measured
        // only by their label.
        using (_logger.MeasureTime("Create Editorial"))
        {
            var token = await GetToken();
            var headers = new Dictionary<string, string> { { "Authorization", $"Bearer {token}" } };
            // POSTs the request object as the body to the same "/editorial/{storeId}" path that
            // GetAllEditorialsAsync reads with GET; the returned body is the created item.
            var (resultApi, resultBody, _) = await _httpClientService.PostRequest<EditorialRequest, ApiResponse<EditorialView>, object>(
                $"{_urlBaseApi}/editorial/{storeId}", request, headers).ConfigureAwait(false);
            if (!resultApi.IsSuccessStatusCode)
            {
                _logger.LogError("Error creating editorial", resultApi);
                throw new HttpRequestException($"Error creating editorial: {resultApi.ReasonPhrase}");
            }
            return resultBody?.Body;
        }
    }

    /// <summary>
    /// Updates an existing editorial 
    /// </summary>
    /// <param name="storeId">Store ID</param>
    /// <param name="editorialId">Editorial ID</param>
    /// <param name="request">Editorial Model with information</param>
    public async Task<EditorialView?> UpdateEditorialAsync(long storeId, long editorialId, EditorialRequest request)
    {
        // The scope carries both ids, like GetEditorialByIdAsync, whose URL this method reuses.
        using (_logger.MeasureTime("Update Editorial", storeId.ToString(), editorialId.ToString()))
        {
            var token = await GetToken();
            var headers = new Dictionary<string, string> { { "Authorization", $"Bearer {token}" } };
            var url = $"{_urlBaseApi}/editorial/{storeId}/{editorialId}";
            // A PUT to the item's own URL, with the request as the body; the response envelope is
            // expected to hold the updated item.
            var (resultApi, resultBody, _) = await _httpClientService.PutRequest<EditorialRequest, ApiResponse<EditorialView>, object>(url, request, headers).ConfigureAwait(false);
            // Error handling is the same as in the read methods: the failure is logged with the
            // response, then thrown with the reason phrase.
            if (!resultApi.IsSuccessStatusCode)
            {
                _logger.LogError("Error updating editorial", resultApi);
                throw new HttpRequestException($"Error updating editorial: {resultApi.ReasonPhrase}");
            }
            return resultBody?.Body;
        }
    }

    /// <summary>
    /// Helper method to get the authentication token.
    /// </summary>
    /// <returns>The authentication token.</returns>
    private async Task<string?> GetToken()
    {
        // Every public method calls this once before building its Authorization header. It passes
        // the stored configuration and the same HTTP client service that sends the editorial
        // requests.
        return await GetKoToken.GetAsync(_configuration, _httpClientService);
    }
}
