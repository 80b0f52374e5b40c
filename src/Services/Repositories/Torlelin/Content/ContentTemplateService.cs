/*
 * Manages content templates through the content API base address read from configuration key
 * "api-page-content", under the /content-template path. Each public method fetches a bearer token
 * via GetToken, sends it as an Authorization header and performs one call through the shared HTTP
 * client service. Those calls are a full list, a paged list, a get by id, a create (POST), an
 * update (PUT) or a delete. Every non-success status is logged and turned into an
 * HttpRequestException carrying the reason phrase. Successful bodies are returned as received,
 * with no time zone conversion, and error bodies are typed as plain object and not inspected.
 */
using System.Collections.Generic;
using System.Net.Http;
using obrono.lib.helpers.General;
using obrono.lib.helpers.Helpers.General;
using obrono.lib.helpers.Models.Request.Torlelin;
using obrono.lib.helpers.Models.Response;
using obrono.lib.helpers.Models.Response.Torlelin;
using obrono.lib.helpers.Services.Interfaces.General;
using obrono.lib.helpers.Services.Interfaces.General.Cache;
using IMemoryCacheService = obrono.lib.helpers.Services.Interfaces.General.Cache.IMemoryCacheService;
using obrono.lib.helpers.Services.Interfaces.Torlelin.Content;
using Microsoft.Extensions.Configuration;

namespace obrono.lib.helpers.Services.Repositories.Torlelin.Content;

public class ContentTemplateService : IContentTemplateService
{
    private readonly IConfiguration _configuration;
    private readonly ILogService<ContentTemplateService> _logger;
    private readonly IHttpClientService _httpClientService;
    private readonly IMemoryCacheService _memoryCacheService;
    /// <summary>
    /// Set once in the constructor; every template path is appended to it.
    /// </summary>
    private string _urlBaseApi;

    public ContentTemplateService(IConfiguration configuration, ILogService<ContentTemplateService> logger,
        IHttpClientService httpClientService, IMemoryCacheService memoryCacheService)
    {
        _configuration = configuration;
        _logger = logger;
        _httpClientService = httpClientService;
        _memoryCacheService = memoryCacheService;
        _urlBaseApi = UrlBaseApiHelper.GetBaseApiUrl(_configuration, "api-page-content");
    }

    /// <summary>
    /// Lists every template in one GET without paging. A success with no body returns null even
    /// though the declared type is a list.
    /// </summary>
    public async Task<List<ContentTemplateView>> GetAllAsync()
    {
        using (_logger.MeasureTime("List ContentTemplateView"))
        {
            var bearerToken = await GetToken();

            var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + bearerToken } };

            var response = await _httpClientService
                .GetRequest<ApiResponse<List<ContentTemplateView>>, object>(_urlBaseApi + "/content-template", headers)
                .ConfigureAwait(false);

            if (!response.Result.IsSuccessStatusCode)
            {
                _logger.LogError("Error fetching all ContentTemplateView", response.Result);
                throw new HttpRequestException(
                    $"Error fetching all ContentTemplateView: {response.Result.ReasonPhrase}");
            }

            // Only a success status reaches here; the ApiResponse wrapper is unwrapped to its
            // Body.
            return response.Ok?.Body;
        }
    }

    /// <summary>
    /// Query keys here are "orderByField" and "orderDirection", and the values are passed to
    /// RequestHelper.BuildUrl without escaping.
    /// </summary>
    public async Task<PagedResult<ContentTemplateView>> GetPagedAsync(int pageNumber = 1, int pageSize = 10,
        string? orderByField = "updateTimestamp",
        string? orderDirection = "DESC", string timeZoneId = "UTC")
    {
        using (_logger.MeasureTime("List ContentTemplateView Paged", pageNumber.ToString(), pageSize.ToString()))
        {
            var bearerToken = await GetToken();

            var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + bearerToken } };

            var queryParams = new Dictionary<string, string>
            {
                { "pageNumber", pageNumber.ToString() },
                { "pageSize", pageSize.ToString() },
                { "orderByField", orderByField },
                { "orderDirection", orderDirection }
            };

            var url = RequestHelper.BuildUrl(_urlBaseApi + "/content-template/paged", queryParams);

            var response = await _httpClientService
                .GetRequest<ApiResponse<PagedResult<ContentTemplateView>>, object>(url, headers)
                .ConfigureAwait(false);

            if (!response.Result.IsSuccessStatusCode)
            {
                _logger.LogError("Error fetching paginated ContentTemplateView", response.Result);
                throw new HttpRequestException(
                    $"Error fetching paginated ContentTemplateView: {response.Result.ReasonPhrase}");
            }

            // A success with no body gives null rather than an empty page.
            return response.Ok?.Body;
        }
    }

    /// <summary>
    /// A not-found or any other non-success status throws; null comes back only when a success has
    /// no body.
    /// </summary>
    public async Task<ContentTemplateView?> GetByIdAsync(long templateId, string timeZoneId = "UTC")
    {
        using (_logger.MeasureTime("Get ContentTemplateView By Id", templateId.ToString()))
        {
            var bearerToken = await GetToken();

            var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + bearerToken } };
            var url = $"{_urlBaseApi}/content-template/{templateId}";

            var response = await _httpClientService
                .GetRequest<ApiResponse<ContentTemplateView>, object>(url, headers)
                .ConfigureAwait(false);

            if (!response.Result.IsSuccessStatusCode)
            {
                _logger.LogError("Error fetching ContentTemplateView by ID", response.Result);
                throw new HttpRequestException(
                    $"Error fetching ContentTemplateView by ID: {response.Result.ReasonPhrase}");
            }

            return response.Ok?.Body;
        }
    }

    /// <summary>
    /// POSTs the request to the collection path, with no store or template id in the URL.
    /// </summary>
    public async Task<ContentTemplateView?> CreateAsync(ContentTemplateRequest request)
    {
        using (_logger.MeasureTime("Create ContentTemplateView"))
        {
            var bearerToken = await GetToken();

            var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + bearerToken } };

            var response = await _httpClientService
                .PostRequest<ContentTemplateRequest, ApiResponse<ContentTemplateView>, object>(
                    $"{_urlBaseApi}/content-template", request, headers)
                .ConfigureAwait(false);

            if (!response.Result.IsSuccessStatusCode)
            {
                _logger.LogError("Error creating ContentTemplateView", response.Result);
                throw new HttpRequestException($"Error creating ContentTemplateView: {response.Result.ReasonPhrase}");
            }

            return response.Ok?.Body;
        }
    }

    /// <summary>
    /// PUTs to the same collection path with no id in the URL, so the template to change is
    /// identified only by what the request carries.
    /// </summary>
    public async Task<ContentTemplateView?> UpdateAsync(ContentTemplateRequest request)
    {
        using (_logger.MeasureTime("Update ContentTemplateView"))
        {
            var bearerToken = await GetToken();

            var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + bearerToken } };
            var url = _urlBaseApi + "/content-template";

            var response = await _httpClientService
                .PutRequest<ContentTemplateRequest, ApiResponse<ContentTemplateView>, object>(url, request, headers)
                .ConfigureAwait(false);

            if (!response.Result.IsSuccessStatusCode)
            {
                _logger.LogError("Error updating ContentTemplateView", response.Result);
                throw new HttpRequestException($"Error updating ContentTemplateView: {response.Result.ReasonPhrase}");
            }

            return response.Ok?.Body;
        }
    }

    /// <summary>
    /// Returns the whole ApiResponse&lt;string&gt; wrapper rather than a flag; it is null when a
    /// success comes back with no body.
    /// </summary>
    public async Task<ApiResponse<string>> DeleteAsync(long templateId)
    {
        using (_logger.MeasureTime("Delete ContentTemplateView", templateId.ToString()))
        {
            var bearerToken = await GetToken();

            var headers = new Dictionary<string, string> { { "Authorization", "Bearer " + bearerToken } };
            var url = $"{_urlBaseApi}/content-template/{templateId}";

            var response = await _httpClientService
                .DeleteRequest<ApiResponse<string>, object>(url, headers)
                .ConfigureAwait(false);

            if (!response.Result.IsSuccessStatusCode)
            {
                _logger.LogError("Error deleting ContentTemplateView", response.Result);
                throw new HttpRequestException($"Error deleting ContentTemplateView: {response.Result.ReasonPhrase}");
            }

            return response.Ok;
        }
    }

    /// <summary>
    /// Passes false as the third argument, the same value the content service uses for its token.
    /// </summary>
    private async Task<string> GetToken()
    {
        return await GetKoToken.GetAsync(_configuration, _httpClientService, false);
    }
}
