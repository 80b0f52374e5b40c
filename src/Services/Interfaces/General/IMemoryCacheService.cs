/*
 * Declares one generic keyed lookup that runs the factory when needed, with overwrite, expiry and
 * cache-kind options.
 */
using System;
using System.Threading.Tasks;
using obrono.lib.helpers.Services.Repositories.General;

namespace obrono.lib.helpers.Services.Interfaces.General;

public interface IMemoryCacheService
{
    Task<T> GetFromCacheOrDbAsync<T>(string key, Func<Task<T>> factory, bool overwrite = false, double expirationInSeconds = 60, CacheMemoryType cacheMemoryType = CacheMemoryType.None);
}
