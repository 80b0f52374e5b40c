/*
 * Declares the versioned read-through cache lookup. Callers pass a key, a delegate for the DB's
 * last-update time and one for the value, plus timeout and circuit-breaker settings.
 */
using System;
using System.Threading.Tasks;

namespace obrono.lib.helpers.Services.Interfaces.General;

public interface IVersionedCacheService
{
    /// <summary>
    /// Calls made through this interface use the defaults declared here, such as the 150 ms Redis
    /// timeout.
    /// </summary>
    Task<T?> GetAsync<T>(
        string generalKey,
        long storeId,
        string id,
        Func<(long StoreId, string Id), Task<DateTime?>> getLastUpdateFromDb,
        Func<(long StoreId, string Id), Task<T?>> getValueFromDb,
        int expirationMinutes = 5,
        int redisTimeoutMs = 150,
        int failureThreshold = 3,
        int breakDurationSeconds = 30);


    /// <summary>
    /// Adds the compressed-entry size cap and the TTL jitter parameters.
    /// </summary>
    Task<T?> GetAsync<T>(
        string generalKey,
        long storeId,
        string id,
        Func<(long StoreId, string Id), Task<DateTime?>> getLastUpdateFromDb,
        Func<(long StoreId, string Id), Task<T?>> getValueFromDb,
        int expirationMinutes = 5,
        int redisTimeoutMs = 150,
        int failureThreshold = 3,
        int breakDurationSeconds = 30,
        int maxCacheEntryBytes = 512 * 1024,   // 512KB alvo pós-Gzip
        int ttlJitterSeconds = 20              // jitter para evitar estouro simultâneo
        );
}
