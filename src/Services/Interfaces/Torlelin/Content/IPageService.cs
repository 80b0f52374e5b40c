/*
 * Declares store-scoped page operations. A page can be read by name, id or SEO url with the same
 * overwriteCache and time zone arguments, and per-page SEO entries are read and saved against an
 * original page id.
 */
using obrono.lib.helpers.Models.Request.Torlelin;
using obrono.lib.helpers.Models.Response;
using obrono.lib.helpers.Models.Response.Torlelin;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace obrono.lib.helpers.Services.Interfaces.Torlelin.Content;

public interface IPageService
{
    /// <summary>
    /// keyword has no default here, so callers must pass it; in the paged query it defaults to
    /// null.
    /// </summary>
    Task<List<PageView>> ListAsync(long storeId, string keyword, string orderByField = "createTimestamp", string orderDirection = "DESC", string timeZoneId = "UTC");
    Task<PageView> ByNameAsync(long storeId, string name, bool overwriteCache = false, string timeZoneId = "UTC");
    Task<PageView> ByIdAsync(long storeId, long pageId, bool overwriteCache = false, string timeZoneId = "UTC");
    Task<PageView> ByUrlSeoAsync(long storeId, string urlSeo, bool overwriteCache = false, string timeZoneId = "UTC");
    Task<List<PageSeoView>> GetPageSeoAsync(long storeId, long pageIdOriginal);
    /// <summary>
    /// SaveAsync takes the PageView itself rather than a request model, and it has no separate
    /// store id.
    /// </summary>
    Task<PageView> SaveAsync(PageView page, string timeZoneId = "UTC");
    /// <summary>
    /// Returns a bare Task, so the only outcome callers see is the task finishing or faulting.
    /// </summary>
    Task SaveSeoAsync(long storeId,long pageIdOriginal, List<PageSeoRequest> pagesSeoRequest);
    Task<bool> DeleteAsync(long storeId,long pageId);

    Task<PagedResult<PageView>> GetPaginatedByStoreIdAsync(
        long storeId,
        string keyword = null,
        int pageNumber = 1,
        int pageSize = 10,
        string orderByField = "createTimestamp",
        string orderDirection = "DESC",
        int pagesPerSet = 5,
        string timeZoneId = "UTC");
}
