/*
 * Declares template reads and writes that take no store id. The paged and single reads take a time
 * zone id defaulting to "UTC", and paging sorts by updateTimestamp descending by default.
 */
using obrono.lib.helpers.Models.Request.Torlelin;
using obrono.lib.helpers.Models.Response;
using obrono.lib.helpers.Models.Response.Torlelin;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace obrono.lib.helpers.Services.Interfaces.Torlelin.Content;

public interface IContentTemplateService
{
    Task<List<ContentTemplateView>> GetAllAsync();

    Task<PagedResult<ContentTemplateView>> GetPagedAsync(
        int pageNumber = 1,
        int pageSize = 10,
        string orderByField = "updateTimestamp",
        string orderDirection = "DESC",
        string timeZoneId = "UTC");

    Task<ContentTemplateView> GetByIdAsync(long templateId, string timeZoneId = "UTC");
    Task<ContentTemplateView> CreateAsync(ContentTemplateRequest request);
    Task<ContentTemplateView> UpdateAsync(ContentTemplateRequest request);
    /// <summary>
    /// DeleteAsync alone wraps its result in ApiResponse&lt;string&gt;; create and update return
    /// the view.
    /// </summary>
    Task<ApiResponse<string>> DeleteAsync(long templateId);
}
