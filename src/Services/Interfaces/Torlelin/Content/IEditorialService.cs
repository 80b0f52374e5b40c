/*
 * Declares store-scoped editorial operations. Both listing methods share the same optional active
 * filter, paging defaults of page 1 and size 10, and updateTimestamp descending order; they differ
 * only in returning a List or a PagedResult.
 */
using obrono.lib.helpers.Models.Request.Torlelin;
using obrono.lib.helpers.Models.Response;
using obrono.lib.helpers.Models.Response.Torlelin;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace obrono.lib.helpers.Services.Interfaces.Torlelin.Content;

public interface IEditorialService
{
    /// <summary>
    /// Takes pageNumber and pageSize just like the paged variant, but returns a bare List rather
    /// than a PagedResult.
    /// </summary>
    Task<List<EditorialView>> GetAllEditorialsAsync(
        long storeId,
        bool? active = null,
        int pageNumber = 1,
        int pageSize = 10,
        string orderByField = "updateTimestamp",
        string orderByDirection = "DESC",
        string timeZoneId = "UTC");

    Task<PagedResult<EditorialView>> GetEditorialsPagedAsync(
        long storeId,
        bool? active = null,
        int pageNumber = 1,
        int pageSize = 10,
        string orderByField = "updateTimestamp",
        string orderByDirection = "DESC",
        string timeZoneId = "UTC");

    Task<EditorialView> GetEditorialByIdAsync(long storeId, long editorialId, string timeZoneId = "UTC");

    Task<EditorialView> CreateEditorialAsync(long storeId, EditorialRequest request);
    /// <summary>
    /// The editorial id is passed separately from the request body.
    /// </summary>
    Task<EditorialView> UpdateEditorialAsync(long storeId, long editorialId, EditorialRequest request);
    /// <summary>
    /// Takes no paging or filter arguments, unlike the two listing methods.
    /// </summary>
    Task<List<EditorialView>> GetEditorialTreeAsync(long storeId, string timeZoneId = "UTC");
}
