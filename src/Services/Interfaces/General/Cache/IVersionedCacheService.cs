/*
 * Declares one generic cached read keyed by a general key, a store id and an item id, with values
 * supplied by two callbacks.
 */
using System;
using System.Threading.Tasks;

namespace obrono.lib.helpers.Services.Interfaces.General.Cache
{
    public interface IVersionedCacheService
    {
        /// <summary>
        /// Both callbacks receive the same (storeId, id) tuple, and maxCacheEntryBytes defaults to
        /// 512 * 1024 = 524,288.
        /// </summary>
        public Task<T> GetAsync<T>(
            string generalKey,
            long storeId,
            string id,
            Func<(long storeId, string id), Task<DateTime?>> getLastUpdateFromDb,
            Func<(long storeId, string id), Task<T>> getValueFromDb,
            int expirationMinutes = 5,
            int redisTimeoutMs = 150,
            int failureThreshold = 3,
            int breakDurationSeconds = 30,
            int maxCacheEntryBytes = 512 * 1024,
            int ttlJitterSeconds = 20);
    }
}
