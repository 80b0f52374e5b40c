/*
 * Declares content reads and writes scoped by store id. Every read takes a time zone id that
 * defaults to "UTC", and both list queries sort by createTimestamp descending by default.
 */
using obrono.lib.helpers.Models.Request.Torlelin;
using obrono.lib.helpers.Models.Response;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace obrono.lib.helpers.Services.Interfaces.Torlelin.Content;

public interface IContentService
{
    Task<List<ContentView>> GetListAsync(
        long storeId,
        string keyword = null,
        string orderByField = "createTimestamp",
        string orderDirection = "DESC",
        string timeZoneId = "UTC");

    Task<ContentView> GetByIdAsync(
        long storeId,
        long contentId,
        bool overwriteCache = false,
        string timeZoneId = "UTC");

    /// <summary>
    /// SaveAsync has no store id parameter of its own, unlike the other members, so everything it
    /// needs travels in the ContentRequest.
    /// </summary>
    Task<ContentView> SaveAsync(ContentRequest content, string timeZoneId = "UTC");
    Task<bool> DeleteAsync(long storeId, long idContent);

    /// <summary>
    /// Same sort defaults as GetListAsync, but it also takes an optional pageId and pagesPerSet,
    /// and it returns a PagedResult instead of a List.
    /// </summary>
    Task<PagedResult<ContentView>> GetPaginatedByStoreId(
        long storeId,
        long? pageId = null,
        string keyword = null,
        int pageNumber = 1,
        int pageSize = 10,
        string orderByField = "createTimestamp",
        string orderDirection = "DESC",
        int pagesPerSet = 5,
        string timeZoneId = "UTC");
}
