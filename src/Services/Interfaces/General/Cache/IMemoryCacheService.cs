/*
 * Single cache contract whose caller picks the storage kind through CacheMemoryType, which
 * defaults to Memory, and can pass an optional namespace key.
 */
using obrono.lib.helpers.Services.Repositories.General.Cache;

namespace obrono.lib.helpers.Services.Interfaces.General.Cache;

public interface IMemoryCacheService
{
    Task<T> GetFromCacheOrDbAsync<T>(string key, Func<Task<T>> factory, bool overwrite = false, double expirationInSeconds = 60, CacheMemoryType cacheMemoryType = CacheMemoryType.Memory, string namespaceKey = null);
}
