/*
 * Wraps a remote post API for one store at a time, sending each request through the shared HTTP
 * client service with a bearer token from GetToken and a URL built on a base address read once
 * from configuration. The read methods shift the publication, creation and update times of the
 * returned posts from UTC into a zone the caller names, and fall back to UTC when that zone id
 * cannot be resolved. ListLastRelated reuses ListAsync and reshapes its posts, and
 * GetMostVisitedPosts keeps its result in a distributed cache keyed by store, count and zone.
 * UpdatePostAsync writes the request to a version history after the remote call returns. Failure
 * handling differs by method: some throw, some log and return null, false, an empty list or an
 * empty page.
 */
using System.Net;
using System.Text.Json;
using obrono.lib.helpers.General;
using obrono.lib.helpers.Helpers.General;
using obrono.lib.helpers.Models.Request.Torlelin;
using obrono.lib.helpers.Models.Response;
using obrono.lib.helpers.Models.Response.Torlelin;
using obrono.lib.helpers.Services.Interfaces.General;
using obrono.lib.helpers.Services.Interfaces.General.Cache;
using IMemoryCacheService = obrono.lib.helpers.Services.Interfaces.General.Cache.IMemoryCacheService;
using obrono.lib.helpers.Services.Interfaces.Torlelin.Content;
using obrono.lib.helpers.Services.Interfaces.Torlelin.General;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;

namespace obrono.lib.helpers.Services.Repositories.Torlelin.Content;

/// <summary>
/// The fields below are set from the primary constructor parameters when the instance is built, so
/// every method shares one client, logger, cache and history service.
/// </summary>
public class PostService(
    IConfiguration configuration,
    ILogService<PostService> logger,
    IHttpClientService httpClientService,
    IMemoryCacheService memoryCacheService,
    IHistoryVersionService historyVersionService) : IPostService
{
    private readonly string _connectionString = configuration["Program:PostgresqlConnection"];
    private readonly IConfiguration _configuration = configuration;
    private readonly ILogService<PostService> _logger = logger;
    private readonly IHttpClientService _httpClientService = httpClientService;
    private readonly IMemoryCacheService _memoryCacheService = memoryCacheService;
    private readonly IHistoryVersionService _historyVersionService = historyVersionService;
    /// <summary>
    /// Resolved once at construction from the "api-post" entry, so every URL in this class starts
    /// from the same base and a later configuration change is not picked up by an existing
    /// instance.
    /// </summary>
    private readonly string _urlBase = UrlBaseApiHelper.GetBaseApiUrl(configuration, "api-post");

    /// <summary>
    /// Called at the start of each request path below, so each remote call fetches its token
    /// through GetKoToken with this instance's configuration and client.
    /// </summary>
    private async Task<string> GetToken()
       => await GetKoToken.GetAsync(_configuration, _httpClientService);

    /// <summary>
    /// Returns one page of a store's posts, optionally filtered by editorial, keyword and statuses.
    /// A remote failure or a missing item list gives an empty page rather than an exception; only a
    /// blank token throws.
    /// </summary>
    public async Task<PagedResult<PostView>> GetPostsPaginatedAsync(
        long storeId,
        long? editorialId = null,
        string? keyword = null,
        int pageNumber = 1,
        int pageSize = 10,
        string orderByField = "updateTimestamp",
        string orderByDirection = "DESC",
        string timeZoneId = "UTC",
        string? statuses = null)
    {
        var token = await GetToken();

        // A null, empty or whitespace token stops the call before any request is sent.
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new HttpRequestException("Not authenticated");
        }

        var headers = new Dictionary<string, string>
        {
            { "Authorization", $"Bearer {token}" }
        };

        // A null or non-positive editorialId is sent as "0". For example, -3 becomes "0" and 12
        // becomes "12". Only the ordering field and direction are escaped here; keyword and
        // statuses are handed to BuildUrl as given.
        var queryParams = new Dictionary<string, string>
        {
            { "editorialId", editorialId.HasValue && editorialId > 0 ? editorialId.ToString()! : "0" },
            { "pageSize", pageSize.ToString() },
            { "pageNumber", pageNumber.ToString() },
            { "orderBy", Uri.EscapeDataString(orderByField) },
            { "orderDirection", Uri.EscapeDataString(orderByDirection) },
            { "showMainText", "false" },
            { "enableApiResponse", "true" }
        };

        // searchTerm is left out entirely when keyword is blank, rather than sent empty.
        if (!string.IsNullOrWhiteSpace(keyword))
        {
            queryParams.Add("searchTerm", keyword);
        }

        if (!string.IsNullOrWhiteSpace(statuses))
        {
            queryParams.Add("statuses", statuses);
        }

        // Request shape is {base}/post/{storeId} followed by the query built above.
        string url = RequestHelper.BuildUrl($"{_urlBase}/post/{storeId}", queryParams);

        var (response, result, _) = await _httpClientService
            .GetRequest<ApiResponse<PagedResult<PostView>>, ApiResponseErrors>(url, headers)
            .ConfigureAwait(false);

        // On a non-success status, the empty page echoes the requested page number and size, with
        // PagesPerSet fixed at 5 and TotalItems at 0, so a pager can still be drawn.
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogError(new Exception($"Error on GetPostsPaginatedAsync"),
                "Error on GetPostsPaginatedAsync",
                response);

            return new PagedResult<PostView>
            {
                CurrentPage = pageNumber,
                Items = new(),
                PageSize = pageSize,
                PagesPerSet = 5,
                TotalItems = 0
            };
        }

        var items = result?.Body?.Items;

        // A success whose body or item list is missing gives the same empty page as a failure.
        if (items is null)
        {
            return new PagedResult<PostView>
            {
                CurrentPage = pageNumber,
                Items = new(),
                PageSize = pageSize,
                PagesPerSet = 5,
                TotalItems = 0
            };
        }

        // An unknown or invalid zone id is logged and replaced by UTC, and converting from UTC to
        // UTC leaves the times unchanged.
        TimeZoneInfo destinationTimeZone;
        try
        {
            destinationTimeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
        }
        catch (TimeZoneNotFoundException timeZoneNotFoundException)
        {
            _logger.LogError(timeZoneNotFoundException, $"TimeZone '{timeZoneId}' not found. Defaulting to UTC.");
            destinationTimeZone = TimeZoneInfo.Utc;
        }
        catch (InvalidTimeZoneException invalidTimeZoneException)
        {
            _logger.LogError(invalidTimeZoneException, $"Invalid TimeZone '{timeZoneId}'. Defaulting to UTC.");
            destinationTimeZone = TimeZoneInfo.Utc;
        }

        // Each post is changed in place. For example, 12:00 UTC becomes 09:00 in a zone at UTC−3.
        items.ForEach(i =>
        {
            i.DataPublicacao = TimeZoneInfo.ConvertTimeFromUtc(i.DataPublicacao, destinationTimeZone);
            i.CreateTimestamp = TimeZoneInfo.ConvertTimeFromUtc(i.CreateTimestamp, destinationTimeZone);
            i.UpdateTimestamp = TimeZoneInfo.ConvertTimeFromUtc(i.UpdateTimestamp, destinationTimeZone);
        });

        // items is the list taken from this same body, so this writes back the list that was just
        // converted in place.
        result!.Body!.Items = items;

        return result?.Body!;
    }

    /// <summary>
    /// Returns the first page of up to `top` posts, newest update first. Statuses from 400 to 499
    /// give an empty list, statuses from 500 to 599 throw, and any other non-success status, such
    /// as a 3xx, falls through to reading the body.
    /// </summary>
    public async Task<List<PostView>?> ListAsync(
        long storeId,
        string? keyword = null,
        long editorialId = 0,
        int top = 4,
        bool showFuture = true,
        string timeZoneId = "UTC",
        string? statuses = null)
    {
        var token = await GetToken();

        if (string.IsNullOrWhiteSpace(token))
        {
            throw new HttpRequestException("Not authenticated");
        }

        var headers = new Dictionary<string, string>
        {
            { "Authorization", $"Bearer {token}" }
        };

        // showFuture is lower-cased because bool.ToString gives "True" or "False"; true is sent as
        // "true". The page number, ordering field and direction are fixed here.
        var queryParams = new Dictionary<string, string>
        {
            { "editorialId", editorialId > 0 ? $"{editorialId}" : "0" },
            { "pageSize", $"{top}" },
            { "pageNumber", "1" },
            { "orderBy", "updateTimeStamp" },
            { "orderDirection", "DESC" },
            { "showMainText", "false" },
            { "showFuture", showFuture.ToString().ToLower() },
            { "enableApiResponse", "true" }
        };

        if (!string.IsNullOrWhiteSpace(keyword))
        {
            queryParams.Add("searchTerm", keyword);
        }

        if (!string.IsNullOrWhiteSpace(statuses))
        {
            queryParams.Add("statuses", statuses);
        }

        var url = RequestHelper.BuildUrl($"{_urlBase}/post/{storeId}", queryParams);

        var (response, result, _) = await _httpClientService
            .GetRequest<ApiResponse<PagedResult<PostView>>, ApiResponseErrors>(url, headers)
            .ConfigureAwait(false);

        // For example, a 404 returns [], a 503 throws, and a 302 continues to the body check
        // below.
        if ((int)response.StatusCode >= 400 && (int)response.StatusCode < 500)
        {
            _logger.LogWarning("Any posts found", response);
            return [];
        }
        else if ((int)response.StatusCode >= 500 && (int)response.StatusCode < 600)
        {
            _logger.LogError("Error retrieving posts ListAsync", response);
            throw new HttpRequestException("Error retrieving posts ListAsync");
        }

        // ToList builds a new list, but it holds the same PostView objects, so the conversions
        // below also change the objects inside result.
        var posts = result?.Body?.Items?.ToList();

        // An empty result returns before the zone is resolved, so a bad zone id is not logged in
        // that case.
        if (posts is null || posts.Count == 0)
        {
            return [];
        }

        TimeZoneInfo destinationTimeZone;
        try
        {
            destinationTimeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
        }
        catch (TimeZoneNotFoundException timeZoneNotFoundException)
        {
            _logger.LogError(timeZoneNotFoundException, $"TimeZone '{timeZoneId}' not found. Defaulting to UTC.");
            destinationTimeZone = TimeZoneInfo.Utc;
        }
        catch (InvalidTimeZoneException invalidTimeZoneException)
        {
            _logger.LogError(invalidTimeZoneException, $"Invalid TimeZone '{timeZoneId}'. Defaulting to UTC.");
            destinationTimeZone = TimeZoneInfo.Utc;
        }

        posts.ForEach(i =>
        {
            i.DataPublicacao = TimeZoneInfo.ConvertTimeFromUtc(i.DataPublicacao, destinationTimeZone);
            i.CreateTimestamp = TimeZoneInfo.ConvertTimeFromUtc(i.CreateTimestamp, destinationTimeZone);
            i.UpdateTimestamp = TimeZoneInfo.ConvertTimeFromUtc(i.UpdateTimestamp, destinationTimeZone);
        });
        
        return posts;
    }

    /// <summary>
    /// Fetches one post by numeric id. Any non-success status is logged and gives null, and only a
    /// blank token throws.
    /// </summary>
    public async Task<PostView?> GetById(
        long storeId,
        long postId,
        bool overwriteCache = false,
        string timeZoneId = "UTC",
        string? statuses = null)
    {
        var token = await GetToken();

        if (string.IsNullOrWhiteSpace(token))
        {
            throw new HttpRequestException("Not autenticated");
        }

        var headers = new Dictionary<string, string>
        {
            { "Authorization", $"Bearer {token}" }
        };

        // Interpolating the bool sends "True" or "False" with a capital letter, unlike the
        // lower-cased showFuture in ListAsync.
        var queryParams = new Dictionary<string, string>
        {
            { "overwriteCache", $"{overwriteCache}" },
            { "enableApiResponse", "true" }
        };

        if (!string.IsNullOrWhiteSpace(statuses))
        {
            queryParams.Add("statuses", statuses);
        }

        var url = RequestHelper.BuildUrl($"{_urlBase}/post/{storeId}/{postId}", queryParams);

        var (response, result, _) = await _httpClientService
            .GetRequest<ApiResponse<PostView>, ApiResponseErrors>(url, headers)
            .ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            _logger.LogError(new Exception($"Error on get post"), "Error on get post", response);
            return null;
        }

        // The zone is resolved before the body check below, so a bad zone id is logged even when
        // the body turns out to be missing.
        TimeZoneInfo destinationTimeZone;
        try
        {
            destinationTimeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
        }
        catch (TimeZoneNotFoundException timeZoneNotFoundException)
        {
            _logger.LogError(timeZoneNotFoundException, $"TimeZone '{timeZoneId}' not found. Defaulting to UTC.");
            destinationTimeZone = TimeZoneInfo.Utc;
        }
        catch (InvalidTimeZoneException invalidTimeZoneException)
        {
            _logger.LogError(invalidTimeZoneException, $"Invalid TimeZone '{timeZoneId}'. Defaulting to UTC.");
            destinationTimeZone = TimeZoneInfo.Utc;
        }

        // A success without a body gives null, as a failure does.
        if (result?.Body == null) return null;

        // The returned post's three times are converted in place before it is handed back.
        result!.Body!.DataPublicacao = TimeZoneInfo.ConvertTimeFromUtc(result.Body.DataPublicacao, destinationTimeZone);
        result.Body.CreateTimestamp = TimeZoneInfo.ConvertTimeFromUtc(result.Body.CreateTimestamp, destinationTimeZone);
        result.Body.UpdateTimestamp = TimeZoneInfo.ConvertTimeFromUtc(result.Body.UpdateTimestamp, destinationTimeZone);

        return result?.Body!;
    }

    /// <summary>
    /// Same flow as GetById, but the last path segment is the SEO slug, so both requests share the
    /// route shape {base}/post/{storeId}/{segment}.
    /// </summary>
    public async Task<PostView?> GetByUrlSeo(
        long storeId,
        string urlSeo,
        bool overwriteCache = false,
        string timeZoneId = "UTC",
        string? statuses = null)
    {
        var token = await GetToken();

        if (string.IsNullOrWhiteSpace(token))
        {
            throw new HttpRequestException("Not autenticated");
        }

        var headers = new Dictionary<string, string>
        {
            { "Authorization", $"Bearer {token}" }
        };

        var queryParams = new Dictionary<string, string>
        {
            { "overwriteCache", $"{overwriteCache}" },
            { "enableApiResponse", "true" }
        };

        if (!string.IsNullOrWhiteSpace(statuses))
        {
            queryParams.Add("statuses", statuses);
        }

        // The slug is put into the path as given, without escaping by this method.
        var url = RequestHelper.BuildUrl($"{_urlBase}/post/{storeId}/{urlSeo}", queryParams);

        var (response, result, _) = await _httpClientService
            .GetRequest<ApiResponse<PostView>, ApiResponseErrors>(url, headers)
            .ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            _logger.LogError(new Exception($"Error on get post"), "Error on get post", response);
            return null;
        }

        TimeZoneInfo destinationTimeZone;
        try
        {
            destinationTimeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
        }
        catch (TimeZoneNotFoundException timeZoneNotFoundException)
        {
            _logger.LogError(timeZoneNotFoundException, $"TimeZone '{timeZoneId}' not found. Defaulting to UTC.");
            destinationTimeZone = TimeZoneInfo.Utc;
        }
        catch (InvalidTimeZoneException invalidTimeZoneException)
        {
            _logger.LogError(invalidTimeZoneException, $"Invalid TimeZone '{timeZoneId}'. Defaulting to UTC.");
            destinationTimeZone = TimeZoneInfo.Utc;
        }

        // A success without a body gives null, as a failure does.
        if (result?.Body == null) return null;

        result!.Body!.DataPublicacao = TimeZoneInfo.ConvertTimeFromUtc(result.Body.DataPublicacao, destinationTimeZone);
        result.Body.CreateTimestamp = TimeZoneInfo.ConvertTimeFromUtc(result.Body.CreateTimestamp, destinationTimeZone);
        result.Body.UpdateTimestamp = TimeZoneInfo.ConvertTimeFromUtc(result.Body.UpdateTimestamp, destinationTimeZone);

        return result?.Body!;
    }

    /// <summary>
    /// Looks a post up by its video URL, which is sent as the urlVideo query parameter to
    /// {base}/post/video/{storeId}. This request has no overwriteCache option.
    /// </summary>
    public async Task<PostView?> GetByUrlVideo(
        long storeId,
        string urlVideo,
        string timeZoneId = "UTC",
        string? statuses = null)
    {
        var token = await GetToken();

        if (string.IsNullOrWhiteSpace(token))
        {
            throw new HttpRequestException("Not autenticated");
        }

        var headers = new Dictionary<string, string>
        {
            { "Authorization", $"Bearer {token}" }
        };

        var queryParams = new Dictionary<string, string>
        {
            { "enableApiResponse", "true" },
            { "urlVideo", urlVideo }
        };

        if (!string.IsNullOrWhiteSpace(statuses))
        {
            queryParams.Add("statuses", statuses);
        }

        var url = RequestHelper.BuildUrl($"{_urlBase}/post/video/{storeId}", queryParams);

        var (response, result, _) = await _httpClientService
            .GetRequest<ApiResponse<PostView>, ApiResponseErrors>(url, headers)
            .ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            _logger.LogError(new Exception($"Error on get post"), "Error on get post", response);
            return null;
        }

        TimeZoneInfo destinationTimeZone;
        try
        {
            destinationTimeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
        }
        catch (TimeZoneNotFoundException timeZoneNotFoundException)
        {
            _logger.LogError(timeZoneNotFoundException, $"TimeZone '{timeZoneId}' not found. Defaulting to UTC.");
            destinationTimeZone = TimeZoneInfo.Utc;
        }
        catch (InvalidTimeZoneException invalidTimeZoneException)
        {
            _logger.LogError(invalidTimeZoneException, $"Invalid TimeZone '{timeZoneId}'. Defaulting to UTC.");
            destinationTimeZone = TimeZoneInfo.Utc;
        }

        // A success without a body gives null, as a failure does.
        if (result?.Body == null) return null;

        result!.Body!.DataPublicacao = TimeZoneInfo.ConvertTimeFromUtc(result.Body.DataPublicacao, destinationTimeZone);
        result.Body.CreateTimestamp = TimeZoneInfo.ConvertTimeFromUtc(result.Body.CreateTimestamp, destinationTimeZone);
        result.Body.UpdateTimestamp = TimeZoneInfo.ConvertTimeFromUtc(result.Body.UpdateTimestamp, destinationTimeZone);

        return result?.Body!;
    }

    /// <summary>
    /// The timing scope spans the token fetch and the request, and it records the store id and key
    /// with the measurement.
    /// </summary>
    public async Task<bool> CheckImportKey(long storeId, string key)
    {
        using (_logger.MeasureTime("CheckImportKey", [storeId.ToString(), key]))
        {
            var token = await GetToken();

            if (string.IsNullOrWhiteSpace(token))
            {
                throw new HttpRequestException("Not autenticated");
            }

            var headers = new Dictionary<string, string>
        {
            { "Authorization", $"Bearer {token}" }
        };

            var queryParams = new Dictionary<string, string>
        {
            { "enableApiResponse", "true" },
            { "key", key }
        };

            var url = RequestHelper.BuildUrl($"{_urlBase}/post/import/{storeId}", queryParams);

            var (response, result, _) = await _httpClientService
                .GetRequest<ApiResponse<bool>, ApiResponseErrors>(url, headers)
                .ConfigureAwait(false);

            // The result is only whether the status is 2xx; the bool in the response body does not
            // affect what is returned.
            return response.IsSuccessStatusCode;
        }
    }

    /// <summary>
    /// Deletes a post through the "basic" route rather than "post". A non-success status is logged
    /// and gives false instead of throwing.
    /// </summary>
    public async Task<bool> DeleteById(long storeId, long postId)
    {
        using (_logger.MeasureTime("delete Post By Id", [storeId.ToString(), postId.ToString()]))
        {
            var token = await GetToken();

            if (string.IsNullOrWhiteSpace(token))
            {
                throw new HttpRequestException("Not autenticated");
            }

            var headers = new Dictionary<string, string>
        {
            { "Authorization", $"Bearer {token}" }
        };

            // This URL is built by hand rather than through BuildUrl, and it spells the query flag
            // EnableApiResponse.
            var url = $"{_urlBase}/basic/{storeId}/{postId}?EnableApiResponse=true";

            var (response, _, _) = await _httpClientService
                .DeleteRequest<object, ApiResponseErrors>(url, headers)
                .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError(new Exception($"Error on get post"), "Error on get post", response);
                return false;
            }

            return response.IsSuccessStatusCode;
        }
    }

    /// <summary>
    /// Lists recent published posts as related items by calling ListAsync with no keyword,
    /// showFuture false and the status "PUBLISHED". ListAsync returns an empty list on 4xx statuses
    /// and on empty results and throws on 5xx statuses, and that exception passes through here.
    /// Publication times arrive already converted into the zone. CreateTimestamp and
    /// UpdateTimestamp are not carried over to PostRelatedView.
    /// </summary>
    public async Task<List<PostRelatedView>> ListLastRelated(
        long storeId,
        long editorialId = 0,
        int top = 5,
        string timeZoneId = "UTC")
    {
        return (await ListAsync(storeId, null, editorialId, top, false, timeZoneId, "PUBLISHED"))
        .Select(s => new PostRelatedView()
        {
            IdPost = s.IdPost,
            IdTipoPost = s.IdTipoPost,
            Autor = s.Autor,
            Chapeu = s.Chapeu,
            CreditoImagemPrincipal = s.CreditoImagemPrincipal,
            DataPublicacao = s.DataPublicacao,
            DescricaoSeo = s.DescricaoSeo,
            IdLoja = s.IdLoja,
            ImagemPrincipal = s.ImagemPrincipal,
            LinhaFina = s.LinhaFina,
            Tags = s.Tags,
            TagsSeo = s.TagsSeo,
            Titulo = s.Titulo,
            TituloHome = s.TituloHome,
            TituloSeo = s.TituloSeo,
            UrlVideo = s.UrlVideo,
            UrlSeo = s.UrlSeo,
            Texto = s.Texto
        }).ToList();
    }

    /// <summary>
    /// The key combines store, count and zone, for example "ListPost-12-5-UTC". The expiry comes
    /// from Program:HardCacheExpirationInSeconds, or 300 seconds when that entry is absent.
    /// </summary>
    public async Task<List<PostView>> GetMostVisitedPosts(long storeId, int top = 5, string timeZoneId = "UTC") 
        => await _memoryCacheService.GetFromCacheOrDbAsync(
            // The zone is part of the key: the cached posts carry times already shifted into it.
            $"ListPost-{storeId}-{top}-{timeZoneId}",
            async () =>
            {
                var token = await GetToken();

                if (string.IsNullOrWhiteSpace(token))
                {
                    throw new HttpRequestException("Not autenticated");
                }

                var headers = new Dictionary<string, string>
                {
                    { "Authorization", $"Bearer {token}" }
                };

                // The more-visited list is requested in full and trimmed to `top` locally below.
                var url = $"{_urlBase}/post/{storeId}/more-visited?enableApiResponse=true";

                var (response, result, _) = await _httpClientService.GetRequest<ApiResponse<List<PostView>>, ApiResponseErrors>(url, headers).ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogError(new Exception($"Error on get post"), "Error on get post", response);
                    return null;
                }

                TimeZoneInfo destinationTimeZone;
                try
                {
                    destinationTimeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
                }
                catch (TimeZoneNotFoundException timeZoneNotFoundException)
                {
                    _logger.LogError(timeZoneNotFoundException, $"TimeZone '{timeZoneId}' not found. Defaulting to UTC.");
                    destinationTimeZone = TimeZoneInfo.Utc;
                }
                catch (InvalidTimeZoneException invalidTimeZoneException)
                {
                    _logger.LogError(invalidTimeZoneException, $"Invalid TimeZone '{timeZoneId}'. Defaulting to UTC.");
                    destinationTimeZone = TimeZoneInfo.Utc;
                }

                // Keeps the first `top` posts in the order the remote sent them. For example, 8
                // returned with top = 5 keeps the first 5.
                var posts = result?.Body?.Take(top).ToList();

                posts?.ForEach(i =>
                {
                    i.DataPublicacao = TimeZoneInfo.ConvertTimeFromUtc(i.DataPublicacao, destinationTimeZone);
                    i.CreateTimestamp = TimeZoneInfo.ConvertTimeFromUtc(i.CreateTimestamp, destinationTimeZone);
                    i.UpdateTimestamp = TimeZoneInfo.ConvertTimeFromUtc(i.UpdateTimestamp, destinationTimeZone);
                });

                // An empty list is turned into null, so the cache service receives the same null
                // for "no posts" as for a failed request.
                return posts?.Count > 0 ? posts : null;
            },
            overwrite: false,
            expirationInSeconds: Convert.ToDouble(_configuration["Program:HardCacheExpirationInSeconds"] ?? "300"),
            cacheMemoryType: Services.Repositories.General.Cache.CacheMemoryType.Distributed);

    /// <summary>
    /// Creates a post and returns the created view from the response body. Unlike the read methods,
    /// no blank-token check is made before sending.
    /// </summary>
    public async Task<PostView> CreatePostAsync(long storeId, PostRequest request)
    {
        using (_logger.MeasureTime("Create Post", []))
        {
            var token = await GetToken();

            var headers = new Dictionary<string, string>
            {
                { "Authorization", $"Bearer {token}" }
            };

            // With no query parameters, the URL is just {base}/post/{storeId}.
            var url = RequestHelper.BuildUrl($"{_urlBase}/post/{storeId}", null);

            var (response, result, errors) = await _httpClientService
                .PostRequest<PostRequest, ApiResponse<PostView>, ApiResponseErrors>(url, request, headers)
                .ConfigureAwait(false);

            // The thrown message joins the reason phrase and the error descriptions, for example
            // "Error creating post: Bad Request:A,B", or ends in "Undefined" when no error list
            // came back.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError("Error creating post", response);
                throw new HttpRequestException($"Error creating post: {response.ReasonPhrase}:{(errors?.Errors != null ? string.Join(",", errors.Errors.Select(s => s.Description)) : "Undefined")}");
            }

            return result?.Body!;
        }
    }

    /// <summary>
    /// Updates a post and then records the request in the version history. It throws only when the
    /// result is null and an error list with entries came back; otherwise it saves history and
    /// returns the body, which may be null.
    /// </summary>
    public async Task<PostView?> UpdatePostAsync(long storeId, long postId, PostRequest request)
    {
        using (_logger.MeasureTime("Update Post", [storeId.ToString(), postId.ToString()]))
        {
            var token = await GetToken();

            var headers = new Dictionary<string, string>
            {
                { "Authorization", $"Bearer {token}" }
            };

            // The query flag is already part of the string, so BuildUrl gets no extra parameters.
            var url = RequestHelper.BuildUrl($"{_urlBase}/post/{storeId}/{postId}?enableApiResponse=true", null);

            var (response, result, errors) = await _httpClientService
                .PutRequestErrorDefault<PostRequest, ApiResponse<PostView>>(url, request, headers)
                .ConfigureAwait(false);

            if (result is null)
            {
                // A null result with no errors does not throw and continues to the history save
                // below.
                if (errors?.Errors?.Any() == true)
                {
                    _logger.LogError("Error updating post", errors);
                    throw new HttpRequestException($"Error updating post: {string.Join(',', errors?.Errors?.Select(s => s.Description))}");
                }
            }

            // History is written only after the remote call returned without a thrown error, using
            // the store id, 0, the type "POST", the post id and the request as sent.
            await _historyVersionService.SaveAsync(storeId, 0, "POST", postId, request);

            return result?.Body!;
        }
    }

    /// <summary>
    /// Sends the status string as the PUT body to {base}/post/status/{storeId}/{postId} and reports
    /// success as a bool, logging failures instead of throwing.
    /// </summary>
    public async Task<bool> UpdatePostStatusAsync(long storeId, long postId, string status)
    {
        using (_logger.MeasureTime("Update Post Status", [storeId.ToString(), postId.ToString(), status]))
        {
            var token = await GetToken();

            var headers = new Dictionary<string, string>
            {
                { "Authorization", $"Bearer {token}" }
            };

            var url = $"{_urlBase}/post/status/{storeId}/{postId}";

            var (response, result, errors) = await _httpClientService
                .PutRequest<string, object, ApiResponseErrors>(url, status, headers)
                .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError("Error updating post", response);

                return false;
            }

            return response.IsSuccessStatusCode;
        }
    }

    /// <summary>
    /// Sends the new slug as the PUT body and returns the string the remote sends back, which may
    /// differ from the value sent. A non-success status is logged and gives null.
    /// </summary>
    public async Task<string?> UpdatePostUrlSeoAsync(long storeId, long postId, string urlSeo)
    {
        using (_logger.MeasureTime("Update Post UrlSeo", [storeId.ToString(), postId.ToString(), urlSeo]))
        {
            var token = await GetToken();

            var headers = new Dictionary<string, string>
            {
                { "Authorization", $"Bearer {token}" }
            };

            var url = $"{_urlBase}/post/urlseo/{storeId}/{postId}";

            var (response, result, _) = await _httpClientService
                .PutRequest<string, string, ApiResponseErrors>(url, urlSeo, headers)
                .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError("Error updating post", response);
                return null;
            }

            return result;
        }
    }
}
