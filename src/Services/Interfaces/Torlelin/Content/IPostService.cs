/*
 * Declares store-scoped post reads and writes. Several reads accept a statuses string defaulting
 * to null and a time zone id defaulting to "UTC". On update, the post id travels beside the
 * PostRequest body.
 */
using obrono.lib.helpers.Models.Request.Torlelin;
using obrono.lib.helpers.Models.Response;
using obrono.lib.helpers.Models.Response.Torlelin;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace obrono.lib.helpers.Services.Interfaces.Torlelin.Content;

public interface IPostService
{
    Task<bool> CheckImportKey(long storeId, string key);

    /// <summary>
    /// editorialId is a nullable long with a default here, whereas ListAsync and ListLastRelated
    /// default it to 0.
    /// </summary>
    Task<PagedResult<PostView>> GetPostsPaginatedAsync(
        long storeId,
        long? editorialId = default,
        string keyword = null,
        int pageNumber = 1,
        int pageSize = 10,
        string orderByField = "updateTimestamp",
        string orderByDirection = "DESC",
        string timeZoneId = "UTC",
        string statuses = null);

    /// <summary>
    /// top defaults to 4 here but to 5 in ListLastRelated and GetMostVisitedPosts; showFuture
    /// defaults to true.
    /// </summary>
    Task<List<PostView>> ListAsync(
        long storeId,
        string searchTerm = null,
        long editorialId = 0,
        int top = 4,
        bool showFuture = true,
        string timeZoneId = "UTC",
        string statuses = null);

    Task<List<PostRelatedView>> ListLastRelated(long storeId, long editorialId = 0, int top = 5, string timeZoneId = "UTC");
    Task<PostView> GetById(long storeId, long postId, bool overwriteCache = false, string timeZoneId = "UTC", string statuses = null);
    Task<PostView> GetByUrlSeo(long storeId, string urlSeo, bool overwriteCache = false, string timeZoneId = "UTC", string statuses = null);
    /// <summary>
    /// Unlike GetById and GetByUrlSeo, this lookup takes no overwriteCache flag.
    /// </summary>
    Task<PostView> GetByUrlVideo(long storeId, string urlVideo, string timeZoneId = "UTC", string statuses = null);
    Task<bool> DeleteById(long storeId, long postId);
    Task<List<PostView>> GetMostVisitedPosts(long storeId, int top = 5, string timeZoneId = "UTC");
    Task<PostView> CreatePostAsync(long storeId, PostRequest request);
    Task<PostView> UpdatePostAsync(long storeId, long postId, PostRequest request);
    Task<bool> UpdatePostStatusAsync(long storeId, long postId, string status);
    /// <summary>
    /// Returns a string rather than a bool, unlike the other update methods.
    /// </summary>
    Task<string> UpdatePostUrlSeoAsync(long storeId, long postId, string urlSeo);
}
