/*
 * Declares store-scoped script reads, writes and a paged query. The single and list reads take
 * timeZoneId before overwriteCache, the reverse of the order in IPageService and IContentService,
 * so positional arguments differ.
 */
using obrono.lib.helpers.Models.Request.Torlelin;
using obrono.lib.helpers.Models.Response;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace obrono.lib.helpers.Services.Interfaces.Torlelin.Store;

public interface IScriptService
{
    Task<IEnumerable<ScriptView>> GetAllScriptsAsync(long storeId, string timeZoneId = "UTC", bool overwriteCache = false);
    Task<ScriptView> GetScriptByIdAsync(long storeId, long scriptId, string timeZoneId = "UTC", bool overwriteCache = false);
    Task<ScriptView> CreateScriptAsync(long storeId, ScriptRequest request);
    /// <summary>
    /// The script id is passed beside the request body.
    /// </summary>
    Task<ScriptView> UpdateScriptAsync(long storeId, long scriptId, ScriptRequest request);
    Task<bool> DeleteScriptAsync(long storeId, long scriptId);

    /// <summary>
    /// orderByField defaults to data; unlike IUserService.GetPaginatedUsers, there is no
    /// pagesPerSet.
    /// </summary>
    Task<PagedResult<ScriptView>> GetPaginatedScripts(
        long storeId,
        string keyword = null,
        int pageNumber = 1,
        int pageSize = 10,
        string orderByField = "data",
        string orderByDirection = "DESC",
        string timeZoneId = "UTC");
}
