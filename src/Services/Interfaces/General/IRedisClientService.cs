/*
 * Contract for Redis key access. String and typed overloads read, add, update, remove and check
 * keys, and each picks a logical database through dbID, which defaults to 0. Callers must dispose
 * the service.
 */
namespace obrono.lib.helpers.Services.Interfaces.General;

public interface IRedisClientService : IDisposable
{
    Task<string?> GetAsync(string key, int dbID = 0);
    Task<T?> GetAsync<T>(string key, int dbID = 0);
    Task<bool> AddAsync(string key, string value, DateTimeOffset? expiresAt = null, int dbID = 0);
    Task<bool> AddAsync<T>(string key, T obj, DateTimeOffset? expiresAt = null, int dbID = 0);
    Task<bool> UpdateAsync(string key, string value, int dbID = 0);
    Task<bool> UpdateAsync<T>(string key, T obj, DateTimeOffset? expiresAt = null, int dbID = 0);
    Task<bool> RemoveAsync(string key, int dbID = 0);
    Task<bool> ExistsAsync(string key, int dbID = 0);
    /// <summary>
    /// Has no dbID parameter, and may return null rather than an empty list.
    /// </summary>
    Task<List<string>?> SearchByKeyAsync(string value);
}
