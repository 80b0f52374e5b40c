/*
 * Wraps a remote page-content HTTP API for a store: listing pages, fetching one by name, id or SEO
 * url, saving pages and their SEO entries, deleting, and reading SEO details. Every public call
 * follows the same path: open a timing scope on the logger, fetch a bearer token, build a URL
 * under the configured base, send the request through the HTTP client service, and, where a body
 * is expected, unwrap it from the API envelope. Page timestamps are treated as UTC and converted
 * in place to the caller's time zone before being returned. Non-success responses on reads and
 * deletes are logged and turned into null, false or empty results, while the two save operations
 * throw HttpRequestException.
 */
using obrono.lib.helpers.General;
using obrono.lib.helpers.Helpers.General;
using obrono.lib.helpers.Models.Response;
using obrono.lib.helpers.Models.Response.Torlelin;
using obrono.lib.helpers.Services.Interfaces.General.Cache;
using IMemoryCacheService = obrono.lib.helpers.Services.Interfaces.General.Cache.IMemoryCacheService;
using obrono.lib.helpers.Services.Interfaces.Torlelin.Content;
using obrono.lib.helpers.Services.Interfaces.Torlelin.General;
using Microsoft.Extensions.Configuration;
using System.Collections.Generic;
using System.Net.Http;
using obrono.lib.helpers.Services.Interfaces.General;
using obrono.lib.helpers.Models.Request.Torlelin;
using System.Threading.Tasks;
using Newtonsoft.Json;
using static obrono.lib.helpers.Helpers.General.UrlBaseApiHelper;

namespace obrono.lib.helpers.Services.Repositories.Torlelin.Content;

/// <summary>
/// Holds no per-call state: all fields are readonly and set once in the constructor, and each
/// method fetches its own token.
/// </summary>
public class PageService : IPageService
{
    #region Members Private
    private readonly IConfiguration _configuration;
    private readonly ILogService<ContentService> _logger;
    private readonly IHttpClientService _httpClientService;
    private readonly IMemoryCacheService _memoryCacheService;
    private readonly IHistoryVersionService _historyVersionService;
    private readonly string _urlBase;
    #endregion

    #region Constructors
    public PageService(
        IConfiguration configuration,
        ILogService<ContentService> logger,
        IHttpClientService httpClientService,
        IMemoryCacheService memoryCacheService,
        IHistoryVersionService historyVersionService)
    {
        _configuration = configuration;
        _historyVersionService = historyVersionService;
        _logger = logger;
        _memoryCacheService = memoryCacheService;
        _httpClientService = httpClientService;
        // Resolved once here from the "api-page-content" configuration entry, so every endpoint
        // below is built on this root and a later configuration change is not picked up by this
        // instance.
        _urlBase = GetBaseApiUrl(_configuration, "api-page-content");
    }
    #endregion

    #region Private methods

    /// <summary>
    /// Fetches a bearer token through the shared token helper using this service's configuration
    /// and HTTP client; each public method calls it once per request, and the caller decides
    /// whether an empty token is fatal.
    /// </summary>
    private async Task<string> GetToken()
    {
        return await GetKoToken.GetAsync(_configuration, _httpClientService, false);
    }
    #endregion

    #region List
    /// <summary>
    /// Returns all pages of the store in one request by asking for page 1 with a page size of
    /// 10000, so at most 10000 items come back and anything past that is not returned; the server's
    /// paging totals are discarded and only the items are kept.
    /// </summary>
    public async Task<List<PageView>> ListAsync(long storeId, string? keyword, string orderByField = "createTimestamp", string orderDirection = "DESC", string timeZoneId = "UTC")
    {
        // The timing scope is disposed when the method returns, so the measurement covers the
        // token fetch, the HTTP call and the time-zone conversion.
        using var context = _logger.MeasureTime("Get Page List Async", storeId.ToString(), keyword, orderByField, orderDirection, timeZoneId);
        var token = await GetToken();
        // A missing token is thrown as an authentication failure, unlike an HTTP error below,
        // which yields an empty list.
        if (string.IsNullOrWhiteSpace(token))
            throw new HttpRequestException($"Not authenticated");

        // Every request carries the token as a bearer Authorization header; no other headers are
        // set.
        var headers = new Dictionary<string, string>() { { "Authorization", $"Bearer {token}" } };

        // Default values
        var pageSize = 10000;
        var pageNumber = 1;

        var queryParameters = new Dictionary<string, string>
            {
                { "keyword", keyword },
                { "pageSize", pageSize.ToString() },
                { "pageNumber", pageNumber.ToString() },
                { "orderBy", Uri.EscapeDataString(orderByField) },
                { "orderDirection", Uri.EscapeDataString(orderDirection) },
                { "enableApiResponse", "true" }
            };

        // BuildUrl appends the query parameters to the paged endpoint for the store; orderBy and
        // orderDirection are escaped before being passed in.
        var url = RequestHelper.BuildUrl($"{_urlBase}/page/paged/{storeId}", queryParameters);

        var (response, apiResponse, _) = await _httpClientService.GetRequest<ApiResponse<PagedResult<PageView>>, ApiResponseErrors>(url, headers).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // Log error
            _logger.LogError(new Exception($"Error on Get Content List Async"), $"Error on Get Content List Async", response);
            // Error responses are logged together with the response and swallowed, so callers
            // cannot tell a failed request from a store with no pages.
            return [];
        }

        // Either a null envelope or a null body becomes an empty list.
        var result = apiResponse?.Body?.Items ?? new List<PageView>();

        if (!result.Any())
            return result;

        // Unlike the single-page lookups, an unknown or invalid time-zone id is not caught here
        // and the exception reaches the caller. Example: a page created at 12:00 UTC, listed with
        // a zone three hours behind UTC, comes back with CreateTimestamp 09:00.
        var siteTimeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
        foreach (var page in result)
        {
            // The conversion changes each returned PageView in place.
            page.CreateTimestamp = TimeZoneInfo.ConvertTimeFromUtc(page.CreateTimestamp, siteTimeZone);
            page.UpdateTimestamp = TimeZoneInfo.ConvertTimeFromUtc(page.UpdateTimestamp, siteTimeZone);
        }

        return result;
    }
    #endregion

    #region byName
    /// <summary>
    /// Looks a page up by name within the store; overwriteCache is only forwarded to the API as a
    /// query flag. Returns null when the request fails or the body is empty.
    /// </summary>
    public async Task<PageView?> ByNameAsync(long storeId, string? name, bool overwriteCache = false, string timeZoneId = "UTC")
    {
        using var context = _logger.MeasureTime("Get Page By Name", storeId.ToString(), name, overwriteCache.ToString(), timeZoneId);

        var token = await GetToken();
        if (string.IsNullOrWhiteSpace(token))
            throw new HttpRequestException($"Not autenticated");

        var headers = new Dictionary<string, string>() { { "Authorization", $"Bearer {token}" } };

        var queryParameters = new Dictionary<string, string>
            {
                {"overwriteCache", $"{overwriteCache}"},
                { "enableApiResponse", "true" },
                { "name", name }
            };
        var url = RequestHelper.BuildUrl($"{_urlBase}/page/byName/{storeId}", queryParameters);
        // The third tuple element, the parsed error body, is ignored on reads; only the status
        // code decides success.
        var (response, apiResponse, _) = await _httpClientService.GetRequest<ApiResponse<PageView>, ApiResponseErrors>(url, headers).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            _logger.LogError(new Exception($"Error on Get Page By Name"), "Error on Get Page By Name", response);
            return null;
        }

        // Time-zone resolution falls back to UTC instead of throwing: a missing or malformed id is
        // logged, and the timestamps then keep their UTC values, since converting from UTC to UTC
        // changes nothing.
        TimeZoneInfo siteTimeZone;
        try
        {
            siteTimeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
        }
        catch (TimeZoneNotFoundException ex)
        {
            _logger.LogError(ex, $"TimeZone '{timeZoneId}' not found. Defaulting to UTC.");
            siteTimeZone = TimeZoneInfo.Utc;
        }
        catch (InvalidTimeZoneException ex)
        {
            _logger.LogError(ex, $"Invalid TimeZone '{timeZoneId}'. Defaulting to UTC.");
            siteTimeZone = TimeZoneInfo.Utc;
        }

        var page = apiResponse?.Body;
        // An empty body returns null before any conversion; page and apiResponse.Body are the same
        // object, so the converted timestamps are in what is returned.
        if (page == null)
            return null;
        page.CreateTimestamp = TimeZoneInfo.ConvertTimeFromUtc(page.CreateTimestamp, siteTimeZone);
        page.UpdateTimestamp = TimeZoneInfo.ConvertTimeFromUtc(page.UpdateTimestamp, siteTimeZone);

        return apiResponse?.Body;
    }

    #endregion

    #region byId
    /// <summary>
    /// Same flow as ByNameAsync, but the page id is a path segment and no name parameter is sent.
    /// </summary>
    public async Task<PageView?> ByIdAsync(long storeId, long pageId, bool overwriteCache = false, string timeZoneId = "UTC")
    {
        using var context = _logger.MeasureTime("Get Page By Id", storeId.ToString(), pageId.ToString(), overwriteCache.ToString(), timeZoneId);

        var token = await GetToken();
        if (string.IsNullOrWhiteSpace(token))
            throw new HttpRequestException($"Not autenticated");

        var headers = new Dictionary<string, string>() { { "Authorization", $"Bearer {token}" } };

        var queryParameters = new Dictionary<string, string>
            {
                {"overwriteCache", $"{overwriteCache}"},
                { "enableApiResponse", "true" }
            };
        // This path shape is shared with ByUrlSeoAsync and DeleteAsync; only the HTTP verb or the
        // kind of value in the last segment differs.
        var url = RequestHelper.BuildUrl($"{_urlBase}/page/{storeId}/{pageId}", queryParameters);
        var (response, apiResponse, _) = await _httpClientService.GetRequest<ApiResponse<PageView>, ApiResponseErrors>(url, headers).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            // Log error
            _logger.LogError(new Exception($"Error on Get Page By Id"), "Error on Get Page By Id", response);
            return null;
        }

        TimeZoneInfo siteTimeZone;
        try
        {
            siteTimeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
        }
        catch (TimeZoneNotFoundException ex)
        {
            _logger.LogError(ex, $"TimeZone '{timeZoneId}' not found. Defaulting to UTC.");
            siteTimeZone = TimeZoneInfo.Utc;
        }
        catch (InvalidTimeZoneException ex)
        {
            _logger.LogError(ex, $"Invalid TimeZone '{timeZoneId}'. Defaulting to UTC.");
            siteTimeZone = TimeZoneInfo.Utc;
        }

        var page = apiResponse?.Body;
        if (page == null)
            return null;
        page.CreateTimestamp = TimeZoneInfo.ConvertTimeFromUtc(page.CreateTimestamp, siteTimeZone);
        page.UpdateTimestamp = TimeZoneInfo.ConvertTimeFromUtc(page.UpdateTimestamp, siteTimeZone);

        return apiResponse?.Body;
    }
    #endregion

    #region ByUrlSeoAsync
    /// <summary>
    /// A null or empty urlSeo returns null at once, before any timing scope, token fetch or
    /// request.
    /// </summary>
    public async Task<PageView?> ByUrlSeoAsync(long storeId, string urlSeo, bool overwriteCache = false, string timeZoneId = "UTC")
    {
        if (string.IsNullOrEmpty(urlSeo))
            return null;

        using var context = _logger.MeasureTime("Get Page By UrlSeo", storeId.ToString(), urlSeo, overwriteCache.ToString(), timeZoneId);

        var token = await GetToken();
        if (string.IsNullOrWhiteSpace(token))
            throw new HttpRequestException($"Not autenticated");

        var headers = new Dictionary<string, string>() { { "Authorization", $"Bearer {token}" } };

        var queryParameters = new Dictionary<string, string>
            {
                {"overwriteCache", $"{overwriteCache}"},
                { "enableApiResponse", "true" }
            };
        // The SEO url is placed directly as the last path segment, in the same position where
        // ByIdAsync puts a numeric id.
        var url = RequestHelper.BuildUrl($"{_urlBase}/page/{storeId}/{urlSeo}", queryParameters);
        var (response, apiResponse, _) = await _httpClientService.GetRequest<ApiResponse<PageView>, ApiResponseErrors>(url, headers).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            _logger.LogError(new Exception($"Error on Get Page By Name"), "Error on Get Page By Name", response);
            return null;
        }

        TimeZoneInfo siteTimeZone;
        try
        {
            siteTimeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
        }
        catch (TimeZoneNotFoundException ex)
        {
            _logger.LogError(ex, $"TimeZone '{timeZoneId}' not found. Defaulting to UTC.");
            siteTimeZone = TimeZoneInfo.Utc;
        }
        catch (InvalidTimeZoneException ex)
        {
            _logger.LogError(ex, $"Invalid TimeZone '{timeZoneId}'. Defaulting to UTC.");
            siteTimeZone = TimeZoneInfo.Utc;
        }

        var page = apiResponse?.Body;
        if (page == null)
            return null;
        page.CreateTimestamp = TimeZoneInfo.ConvertTimeFromUtc(page.CreateTimestamp, siteTimeZone);
        page.UpdateTimestamp = TimeZoneInfo.ConvertTimeFromUtc(page.UpdateTimestamp, siteTimeZone);

        return apiResponse?.Body;
    }
    #endregion

    #region SaveAsync
    /// <summary>
    /// Posts the whole page to the store given by page.IdLoja and returns the server's copy with
    /// local timestamps. Unlike the reads, a non-success response throws rather than returning
    /// null.
    /// </summary>
    public async Task<PageView?> SaveAsync(PageView page, string timeZoneId = "UTC")
    {
        using var context = _logger.MeasureTime("Save Content Async");
        var token = await GetToken();
        var headers = new Dictionary<string, string>() { { "Authorization", $"Bearer {token}" } };

        var (response, apiResponse, errors) = await _httpClientService.PostRequest<PageView, ApiResponse<PageView>, ApiResponseErrors>($"{_urlBase}/page/{page.IdLoja}", page, headers).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            _logger.LogError("Error Save Page Async", response);
            // The message joins the reason phrase with the descriptions from the error body.
            // Example: reason "Bad Request" with descriptions "A" and "B" gives "Error Save Page
            // Async: Bad Request:A,B"; with no error list the tail is "Undefined".
            throw new HttpRequestException("Error Save Page Async: " + response.ReasonPhrase + ":" + (errors?.Errors != null ? string.Join(",", errors.Errors.Select(s => s.Description)) : "Undefined"));
        }

        var savedPage = apiResponse?.Body;

        if (savedPage == null)
            return null;

        // An unknown time-zone id throws here even though the save has already succeeded on the
        // server.
        var siteTimeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
        savedPage.CreateTimestamp = TimeZoneInfo.ConvertTimeFromUtc(savedPage.CreateTimestamp, siteTimeZone);
        savedPage.UpdateTimestamp = TimeZoneInfo.ConvertTimeFromUtc(savedPage.UpdateTimestamp, siteTimeZone);

        // Records the saved page, with its store id and page id, in the version history under the
        // type "PAGE"; this is reached only after a successful save with a non-null body.
        _historyVersionService.SaveAsync(savedPage.IdLoja, 0, "PAGE", savedPage.IdPagina, savedPage).ConfigureAwait(false);

        return savedPage;
    }
    #endregion

    #region SaveSeoAsync

    /// <summary>
    /// Posts the full list of SEO entries for the page identified by pageIdOriginal; the response
    /// body is discarded, so success is signalled only by returning without an exception.
    /// </summary>
    public async Task SaveSeoAsync(long storeId, long pageIdOriginal, List<PageSeoRequest> pagesSeoRequest)
    {
        using var context = _logger.MeasureTime("Save Seo Async");

        var token = await GetToken();
        var headers = new Dictionary<string, string>() { { "Authorization", $"Bearer {token}" } };

        var (response, _, errors) = await _httpClientService.PostRequest<List<PageSeoRequest>, ApiResponse<object>, ApiResponseErrors>($"{_urlBase}/page/{storeId}/{pageIdOriginal}", pagesSeoRequest, headers).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            _logger.LogError("Error Save Page Seo Async", response);
            // Builds the same message shape as SaveAsync, so callers see the reason phrase
            // followed by the server's error descriptions or "Undefined".
            throw new HttpRequestException("Error Save Page Seo Async: " + response.ReasonPhrase + ":" + (errors?.Errors != null ? string.Join(",", errors.Errors.Select(s => s.Description)) : "Undefined"));
        }
    }
    #endregion


    #region DeleteAsync
    /// <summary>
    /// Returns true only for a success status; any other status is logged and yields false, while a
    /// missing token throws.
    /// </summary>
    public async Task<bool> DeleteAsync(long storeId, long pageId)
    {
        using var context = _logger.MeasureTime("delete Page By Id", storeId.ToString(), pageId.ToString());

        var token = await GetToken();
        if (string.IsNullOrWhiteSpace(token))
            throw new HttpRequestException($"Not autenticated");

        var headers = new Dictionary<string, string>() { { "Authorization", $"Bearer {token}" } };

        // The EnableApiResponse flag is written into the URL by hand here instead of going through
        // BuildUrl.
        var (response, _, _) = await _httpClientService.DeleteRequest<object, ApiResponseErrors>($"{_urlBase}/page/{storeId}/{pageId}?EnableApiResponse=true", headers).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogError(new Exception($"Error on Page By Id"), $"Error on Page By Id", response);
            return false;
        }

        // The status is known to be successful at this point, so this returns true.
        return response.IsSuccessStatusCode;
    }

    #endregion


    /// <summary>
    /// Retrieves a paginated list of pages by store ID.
    /// </summary>
    /// <param name="storeId">The store ID.</param>
    /// <param name="keyword">The filtering keyword; can be <c>null</c> or empty.</param>
    /// <param name="pageNumber">The current page number.</param>
    /// <param name="pageSize">The number of items per page.</param>
    /// <param name="orderByField">The field to sort by.</param>
    /// <param name="orderDirection">The sorting direction.</param>
    /// <param name="pagesPerSet">The number of pages per set.</param>
    /// <param name="timeZoneId">The time zone ID.</param>
    /// <returns>A list of pages with pagination.</returns>
    public async Task<PagedResult<PageView>> GetPaginatedByStoreIdAsync(
        long storeId,
        string? keyword = null,
        int pageNumber = 1,
        int pageSize = 10,
        string orderByField = "createTimestamp",
        string orderDirection = "DESC",
        int pagesPerSet = 5,
        string timeZoneId = "UTC")
    {
        // The timing scope reuses the list label and logs the store, keyword, ordering and time
        // zone, but not the paging arguments.
        using var context = _logger.MeasureTime("Get Page List Async", storeId.ToString(), keyword, orderByField, orderDirection, timeZoneId);
        var token = await GetToken();

        if (string.IsNullOrWhiteSpace(token))
            throw new HttpRequestException($"Not authenticated");

        var headers = new Dictionary<string, string>() { { "Authorization", $"Bearer {token}" } };

        var queryParameters = new Dictionary<string, string>
            {
                { "keyword", keyword },
                { "pageSize", pageSize.ToString() },
                { "pageNumber", pageNumber.ToString() },
                { "orderBy", Uri.EscapeDataString(orderByField) },
                { "orderDirection", Uri.EscapeDataString(orderDirection) },
                { "enableApiResponse", "true" }
            };

        // Same endpoint as ListAsync, but the caller's page number and size are sent instead of
        // fixed values.
        var url = RequestHelper.BuildUrl($"{_urlBase}/page/paged/{storeId}", queryParameters);

        var (response, apiResponse, _) = await _httpClientService.GetRequest<ApiResponse<PagedResult<PageView>>, ApiResponseErrors>(url, headers).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // Log error
            _logger.LogError(new Exception($"Error on Get Page List Async"), $"Error on Get Page List Async", response);
            // A failed request becomes an empty page that echoes the requested paging values, with
            // TotalItems 0.
            return CreateEmptyResult(pageNumber, pageSize, pagesPerSet);
        }

        var result = apiResponse?.Body?.Items ?? new List<PageView>();

        // An empty item list is also replaced by a fresh empty result, so any totals the server
        // sent alongside zero items are not passed on.
        if (!result.Any())
            return CreateEmptyResult(pageNumber, pageSize, pagesPerSet);

        // As in ListAsync, an unknown time-zone id throws here rather than falling back to UTC.
        var siteTimeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
        foreach (var page in result)
        {
            page.CreateTimestamp = TimeZoneInfo.ConvertTimeFromUtc(page.CreateTimestamp, siteTimeZone);
            page.UpdateTimestamp = TimeZoneInfo.ConvertTimeFromUtc(page.UpdateTimestamp, siteTimeZone);
        }

        // Reached only when the body and its items are non-null, since a missing or empty list
        // returned above; the server's paging metadata is kept and only the items carry converted
        // timestamps.
        apiResponse.Body.Items = result;

        return apiResponse.Body;
    }


    /// <summary>
    /// Retrieves the SEO details of a page for a specific store.
    /// </summary>
    /// <param name="storeId">The ID of the store.</param>
    /// <param name="pageIdOriginal">The original ID of the page.</param>
    /// <returns>A list of objects containing the SEO details of the page. If an error occurs, returns an empty list.</returns>
    public async Task<List<PageSeoView>> GetPageSeoAsync(long storeId, long pageIdOriginal)
    {
        using var context = _logger.MeasureTime("Get Page Seo Async", storeId.ToString(), pageIdOriginal.ToString());

        var token = await GetToken();
        if (string.IsNullOrWhiteSpace(token))
            throw new HttpRequestException("Not authenticated");

        var headers = new Dictionary<string, string> { { "Authorization", $"Bearer {token}" } };
        var queryParameters = new Dictionary<string, string> { { "enableApiResponse", "true" } };
        var url = RequestHelper.BuildUrl($"{_urlBase}/page/seo/{storeId}/{pageIdOriginal}", queryParameters);

        var (response, apiResponse, _) = await _httpClientService
            .GetRequest<ApiResponse<List<PageSeoView>>, ApiResponseErrors>(url, headers)
            .ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            _logger.LogError(new Exception("Error on Get Page Seo Async"), "Error on Get Page Seo Async", response);
            return [];
        }
        // A null envelope or body yields an empty list, so callers never receive null from this
        // method.
        return apiResponse?.Body ?? [];
    }

    /// <summary>
    /// Builds the empty page returned on failure or when no items come back; the paging values are
    /// copied from the request so the result still reports the page number, size and set size that
    /// were asked for.
    /// </summary>
    private PagedResult<PageView> CreateEmptyResult(int pageNumber, int pageSize, int pagesPerSet) =>
        new()
        {
            CurrentPage = pageNumber,
            Items = [],
            PageSize = pageSize,
            PagesPerSet = pagesPerSet,
            TotalItems = 0
        };
}
