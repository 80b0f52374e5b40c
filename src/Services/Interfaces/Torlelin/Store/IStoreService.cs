/*
 * Declares store and store-configuration operations. Reads return view types and take a time zone
 * id defaulting to "UTC", while the two update methods hand back their request type.
 */
using obrono.lib.helpers.Models.Request.Torlelin;
using obrono.lib.helpers.Models.Response;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace obrono.lib.helpers.Services.Interfaces.Torlelin.Store;

public interface IStoreService
{
    Task<bool> DeleteStoreAsync(long storeId);
    Task<IEnumerable<StoreView>> GetAllStoresAsync(string timeZoneId = "UTC");
    Task<StoreView> GetStoreByIdAsync(long storeId, string timeZoneId = "UTC");
    Task<StoreView> CreateStoreAsync(CreateStoreRequest store);
    /// <summary>
    /// Returns StoreRequest, not StoreView, so callers get back the request shape.
    /// </summary>
    Task<StoreRequest> UpdateStoreAsync(StoreRequest store);
    /// <summary>
    /// storeId is optional here. GetPaginatedStoresByIds takes an array of ids instead and defaults
    /// its order to updateTimestamp rather than createTimestamp.
    /// </summary>
    Task<PagedResult<StoreView>> GetPaginatedStores(long? storeId = null, string keyword = null, int pageNumber = 1, int pageSize = 10, string orderByField = "createTimestamp", string orderByDirection = "DESC", string timeZoneId = "UTC");
    Task<PagedResult<StoreView>> GetPaginatedStoresByIds(long[] storeIds = null, string keyword = null, int pageNumber = 1, int pageSize = 10, string orderByField = "updateTimestamp", string orderByDirection = "DESC", string timeZoneId = "UTC");
    /// <summary>
    /// A configuration can be fetched by store id alone, or by store id plus configuration id.
    /// </summary>
    Task<ConfigurationView> GetConfigurationByIdStoreAsync(long storeId, string timeZoneId = "UTC");
    Task<ConfigurationView> GetConfigurationByIdAsync(long storeId, long configurationId, string timeZoneId = "UTC");
    Task<ConfigurationRequest> UpdateConfigurationAsync(ConfigurationRequest request);
}
