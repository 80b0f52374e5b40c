/*
 * Reads, saves and deletes store content through a remote HTTP API whose base address is read from
 * configuration under "api-page-content", then shifts each returned item's create and update
 * timestamps from UTC into a caller-chosen time zone. Every public method fetches a bearer token
 * through GetToken, sends it as an Authorization header and calls the matching endpoint through
 * the shared HTTP client service. It checks the status code before reading the body. Reads and
 * deletes turn a failed status into an empty list, an empty page, null or false, while a failed
 * save throws. After a successful save, the converted content is passed to the history version
 * service under the label "CONTENT".
 */
using System.Collections.Generic;
using System.Net.Http;
using obrono.lib.helpers.General;
using obrono.lib.helpers.Helpers.General;
using obrono.lib.helpers.Models.Request.Torlelin;
using obrono.lib.helpers.Models.Response;
using obrono.lib.helpers.Services.Interfaces.General;
using obrono.lib.helpers.Services.Interfaces.General.Cache;
using IMemoryCacheService = obrono.lib.helpers.Services.Interfaces.General.Cache.IMemoryCacheService;
using obrono.lib.helpers.Services.Interfaces.Torlelin.Content;
using obrono.lib.helpers.Services.Interfaces.Torlelin.General;
using Microsoft.Extensions.Configuration;

namespace obrono.lib.helpers.Services.Repositories.Torlelin.Content;

public class ContentService : IContentService
{
    private readonly IConfiguration _configuration;
    private readonly ILogService<ContentService> _logger;
    private readonly IHttpClientService _httpClientService;
    private readonly IMemoryCacheService _memoryCacheService;
    private readonly IHistoryVersionService _historyVersionService;
    /// <summary>
    /// Root address of the content API, read once in the constructor. Every endpoint path below is
    /// appended to it.
    /// </summary>
    private readonly string _urlBase;

    public ContentService(IConfiguration configuration, ILogService<ContentService> logger,
        IHttpClientService httpClientService, IMemoryCacheService memoryCacheService, IHistoryVersionService historyVersionService)
    {
        _configuration = configuration;
        _historyVersionService = historyVersionService;
        _logger = logger;
        _memoryCacheService = memoryCacheService;
        _httpClientService = httpClientService;        
        _urlBase = UrlBaseApiHelper.GetBaseApiUrl(configuration, "api-page-content");
    }

    /// <summary>
    /// get bearer token in configs
    /// </summary>
    /// <returns></returns>
    private async Task<string> GetToken()
    {
        //get token
        return await GetKoToken.GetAsync(_configuration, _httpClientService, false);
    }

    /// <summary>
    /// Fetches a store's content in one request by asking the paged endpoint for page 1 with a page
    /// size of 10000, so the list holds at most what a single page of that size returns.
    /// </summary>
    public async Task<List<ContentView>> GetListAsync(long storeId, string? keyword = null, string? orderByField = "createTimestamp", string? orderDirection = "DESC", string? timeZoneId = "UTC")
    {
        using (_logger.MeasureTime("Get Content List Async", storeId.ToString(),keyword, orderByField, orderDirection, timeZoneId))
        {
            //get token
            var bearerToken = await GetToken();

            //throw exception if credentials null
            if (string.IsNullOrWhiteSpace(bearerToken))
            {
                // A blank token stops the method here, before any request is built or sent.
                throw new HttpRequestException("Not authenticated");
            }

            var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + bearerToken } };

            const int pageSize = 10000;
            const int pageNumber = 1;
            // Passing null for orderByField or orderDirection makes Uri.EscapeDataString throw
            // ArgumentNullException before any request is sent.
            var queryParams = new Dictionary<string, string>
            {
                {"pageSize", pageSize.ToString()},
                {"pageNumber", pageNumber.ToString()},
                {"orderBy", Uri.EscapeDataString(orderByField)},
                {"orderDirection", Uri.EscapeDataString(orderDirection)},
                {"enableApiResponse", "true" },
            };
            // A null or whitespace keyword leaves the parameter out, so the server applies no
            // keyword filter.
            if (!string.IsNullOrWhiteSpace(keyword))
            {
                queryParams.Add("keyword", keyword);
            }

            // The store id is part of the path: store 42 gives {_urlBase}/content/paged/42
            // followed by the query parameters.
            var url = RequestHelper.BuildUrl($"{_urlBase}/content/paged/{storeId}", queryParams);

            //excute Get
            var getResource = await _httpClientService
                .GetRequest<ApiResponse<PagedResult<ContentView>>, ApiResponseErrors>(url, headers)
                .ConfigureAwait(false);

            //return only in success
            if (!getResource.Result.IsSuccessStatusCode)
            {
                // The failure is logged and an empty list is returned instead of an exception, so
                // callers see the same result as for a store with no content.
                _logger.LogError(new Exception("Error on Get Content List Async"), "Error on Get Content List Async", getResource.Result);
                return [];
            }

            // A success with no body, or a body with no Items, falls back to an empty list.
            var items = getResource.Ok?.Body?.Items ?? [];

            // Returning early skips the time zone lookup, so an unknown timeZoneId only throws
            // when there are items to convert.
            if (!items.Any()) return items;

            // FindSystemTimeZoneById throws TimeZoneNotFoundException for an unknown id, and that
            // exception propagates to the caller from this method.
            var timeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            
            foreach (var item in items)
            {
                // Items are changed in place, and the list returned is the same one read from the
                // response. For example, 12:00 UTC in a zone at UTC-3 becomes 09:00.
                item.CreateTimestamp = TimeZoneInfo.ConvertTimeFromUtc(item.CreateTimestamp, timeZone);
                item.UpdateTimestamp = TimeZoneInfo.ConvertTimeFromUtc(item.UpdateTimestamp, timeZone);
            }
            
            return items;
        }
    }

    /// <summary>
    /// Gets one content item. overwriteCache is forwarded to the server as the text "True" or
    /// "False", which is how bool.ToString renders it.
    /// </summary>
    public async Task<ContentView?> GetByIdAsync(long storeId, long contentId, bool overwriteCache = false, string timeZoneId = "UTC")
    {
        using (_logger.MeasureTime("Get Content By Id", storeId.ToString(), contentId.ToString(), overwriteCache.ToString(), timeZoneId))
        {
            //get token
            var bearerToken = await GetToken();

            //throw exception if credentials null
            if (string.IsNullOrWhiteSpace(bearerToken))
            {
                throw new HttpRequestException("Not autenticated");
            }

            //headers
            var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + bearerToken } };

            var queryParams = new Dictionary<string, string>
            {
                {"overwriteCache", $"{overwriteCache}"},
                 {"enableApiResponse", "true" },
            };

            var url = RequestHelper.BuildUrl($"{_urlBase}/content/{storeId}/{contentId}", queryParams);
        
            //excute Get
            var getResource = await _httpClientService
                .GetRequest<ApiResponse<ContentView>, ApiResponseErrors>(url, headers)
                .ConfigureAwait(false);

            //return only in success
            if (!getResource.Result.IsSuccessStatusCode)
            {
                _logger.LogError(new Exception("Error on get post"), "Error on get post", getResource.Result);
                // A non-success status, including a missing item, is logged and yields null.
                return null;
            }

            // A success without a body gives null too.
            if (getResource.Ok?.Body == null) return null;

            // After getting the result, convert timestamps to the user's timezone
            TimeZoneInfo timeZone;
            // Only this method tolerates a bad time zone id: an unknown or invalid id is logged
            // and replaced by UTC, which leaves the timestamps unchanged.
            try
            {
                timeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            }
            catch (TimeZoneNotFoundException ex)
            {
                _logger.LogError(ex, $"TimeZone '{timeZoneId}' not found. Defaulting to UTC.");
                timeZone = TimeZoneInfo.Utc;
            }
            catch (InvalidTimeZoneException ex)
            {
                _logger.LogError(ex, $"Invalid TimeZone '{timeZoneId}'. Defaulting to UTC.");
                timeZone = TimeZoneInfo.Utc;
            }

            // Body was checked for null above, so these dereferences cannot fail at this point.
            getResource.Ok.Body.CreateTimestamp = TimeZoneInfo.ConvertTimeFromUtc(getResource.Ok.Body.CreateTimestamp, timeZone);
            getResource.Ok.Body.UpdateTimestamp = TimeZoneInfo.ConvertTimeFromUtc(getResource.Ok.Body.UpdateTimestamp, timeZone);

            return getResource.Ok?.Body ?? null;
        }
    }

    /// <summary>
    /// Arguments are validated before timing starts, so a null request or an IdLoja of 0 throws
    /// without a request and without a timing entry. IdLoja also forms the store segment of the
    /// POST path.
    /// </summary>
    public async Task<ContentView?> SaveAsync(ContentRequest content, string timeZoneId = "UTC")
    {
        //check not null
        if (content == null)
        {
            throw new ArgumentNullException("content");
        }

        //check storeId
        if (content.IdLoja == 0)
        {
            throw new ArgumentException("storeId is required", nameof(content.IdLoja));
        }

        using (_logger.MeasureTime("Save Content Async"))
        {
            //get token
            var bearerToken = await GetToken();

            //headers
            var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + bearerToken } };

            //save async
            var saveResource = await _httpClientService
                .PostRequest<ContentRequest, ApiResponse<ContentView>, ApiResponseErrors>
                ($"{_urlBase}/content/{content.IdLoja}", content, headers)
                .ConfigureAwait(false);

            //return only in success
            if (!saveResource.Result.IsSuccessStatusCode)
            {
                _logger.LogError("Error Save Content Async", saveResource.Result);
                // The message joins the reason phrase with the comma-separated error descriptions,
                // or with "Undefined" when no error list came back. For example, errors A and B
                // give "Error Save Content Async: Bad Request:A,B".
                throw new HttpRequestException($"Error Save Content Async: {saveResource.Result.ReasonPhrase}:{(saveResource.Errors?.Errors != null ? string.Join(",", saveResource.Errors.Errors.Select(s => s.Description)) : "Undefined")}");
            }

            //get as object
            var content2Save = saveResource.Ok?.Body;
            
            // A success with no body returns null, and no history version is recorded.
            if (content2Save == null) return null;
            
            // An unknown timeZoneId throws here, after the server has already accepted the save
            // and before the history version is recorded.
            var timeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            
            content2Save.CreateTimestamp = TimeZoneInfo.ConvertTimeFromUtc(content2Save.CreateTimestamp, timeZone);
            content2Save.UpdateTimestamp = TimeZoneInfo.ConvertTimeFromUtc(content2Save.UpdateTimestamp, timeZone);

            // The history entry receives the content after its timestamps have been converted to
            // the requested zone, keyed by store id and content id with 0 as the second argument.
            _historyVersionService.SaveAsync(content2Save.IdLoja, 0, "CONTENT", content2Save.IdConteudo, content2Save).ConfigureAwait(false);
            
            return content2Save;
        }
    }

    /// <summary>
    /// Deletes one content item. The result is true only for a success status; the response body is
    /// not read.
    /// </summary>
    public async Task<bool> DeleteAsync(long storeId, long contentId)
    {
        using (_logger.MeasureTime("delete Content By Id", storeId.ToString(), contentId.ToString()))
        {
            //get token
            var bearerToken = await GetToken();

            //throw exception if credentials null
            if (string.IsNullOrWhiteSpace(bearerToken))
            {
                throw new HttpRequestException("Not autenticated");
            }

            //headers
            var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + bearerToken } };

            //execute Delete
            var getResource = await _httpClientService
                .DeleteRequest<object, ApiResponseErrors>($"{_urlBase}/content/{storeId}/{contentId}?EnableApiResponse=true", headers)
                .ConfigureAwait(false);

            //return only in success
            if (!getResource.Result.IsSuccessStatusCode)
            {
                _logger.LogError(new Exception("Error on Content By Id"), "Error on Content By Id", getResource.Result);
                return false;
            }

            // Only a success status reaches this line, so the value is always true.
            return getResource.Result.IsSuccessStatusCode;
        }
    }

    /// <summary>
    /// Uses the same paged endpoint as GetListAsync, but with the caller's page number and size and
    /// an optional pageId. pagesPerSet is only used to fill the empty result.
    /// </summary>
    public async Task<PagedResult<ContentView>?> GetPaginatedByStoreId(long storeId, long? pageId = null, string? keyword = null, int pageNumber = 1, int pageSize = 10,
        string? orderByField = "createTimestamp", string? orderDirection = "DESC",
        int pagesPerSet = 5, string? timeZoneId = "UTC")
    {
        using (_logger.MeasureTime("Get Content List Async", storeId.ToString(), pageId?.ToString(), keyword, orderByField, orderDirection, timeZoneId))
        {
            //get token
            var bearerToken = await GetToken();

            //throw exception if credentials null
            if (string.IsNullOrWhiteSpace(bearerToken))
            {
                throw new HttpRequestException("Not authenticated");
            }

            var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + bearerToken } };

            var queryParams = new Dictionary<string, string>
            {
                { "keyword", keyword },
                {"pageSize", pageSize.ToString()},
                {"pageNumber", pageNumber.ToString()},
                {"orderBy",  Uri.EscapeDataString(orderByField) },
                {"orderDirection", Uri.EscapeDataString(orderDirection)},
                {"enableApiResponse", "true"},
            };

            // pageId is sent only when it is positive; 0 or a negative value counts as none.
            if (pageId.HasValue && pageId > 0)
                queryParams.Add("pageId", pageId.Value.ToString());


            var url = RequestHelper.BuildUrl($"{_urlBase}/content/paged/{storeId}", queryParams);

            //excute Get
            var getResource = await _httpClientService
                .GetRequest<ApiResponse<PagedResult<ContentView>>, ApiResponseErrors>(url, headers)
                .ConfigureAwait(false);

            //return only in success
            if (!getResource.Result.IsSuccessStatusCode)
            {
                _logger.LogError(new Exception("Error on Get Content List Async"), "Error on Get Content List Async", getResource.Result);
                // On failure the caller still gets a page object: TotalItems is 0, there are no
                // items, and the requested paging values are echoed back.
                return CreateEmptyResult(pageNumber, pageSize, pagesPerSet);
            }

            var items = getResource.Ok?.Body?.Items ?? [];

            if (!items.Any())
            {
                // An empty page from the server is also replaced by CreateEmptyResult, which drops
                // any totals the server sent.
                return CreateEmptyResult(pageNumber, pageSize, pagesPerSet);
            }

            var timeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            
            foreach (var item in items)
            {
                item.CreateTimestamp = TimeZoneInfo.ConvertTimeFromUtc(item.CreateTimestamp, timeZone);
                item.UpdateTimestamp = TimeZoneInfo.ConvertTimeFromUtc(item.UpdateTimestamp, timeZone);
            }

            // Body cannot be null here, because a non-empty items list could only have come from
            // it.
            getResource.Ok.Body.Items = items;
            
            return getResource.Ok.Body;
        }
    }
    
    /// <summary>
    /// Builds a page with no items. For example, page 3, size 10 and 5 pages per set give
    /// CurrentPage 3, PageSize 10, PagesPerSet 5 and TotalItems 0.
    /// </summary>
    private PagedResult<ContentView> CreateEmptyResult(int pageNumber, int pageSize, int pagesPerSet)
    {
        return new PagedResult<ContentView>
        {
            CurrentPage = pageNumber,
            Items = [],
            PageSize = pageSize,
            PagesPerSet = pagesPerSet,
            TotalItems = 0
        };
    }



}
