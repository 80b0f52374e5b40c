namespace obrono.lib.helpers.Services.Interfaces.General.Cache;

public interface IDistributedCacheService
{
    /// <summary>
    /// Retrieves a cached value from memory or Redis . If the entry doesn't exist, the provided factory is invoked and the result is cached.
    /// </summary>
    /// <typeparam name="T">The type of the value to cache.</typeparam>
    /// <param name="key">The cache key (e.g. "client.Items").</param>
    /// <param name="factory">The async function to generate the value if not present in cache.</param>
    /// <param name="overwrite">Whether to overwrite the existing cache entry.</param>
    /// <param name="expirationInSeconds">The expiration time in seconds.</param>
    /// <returns>The cached or newly generated value.</returns>
    Task<T> GetOrCreateAsync<T>(string key, Func<Task<T>> factory, bool overwrite = false, double expirationInSeconds = 60);
    /// <summary>
    /// Keys are scoped by namespaceKey, so calling IncrementNamespaceVersionAsync makes every entry
    /// under the old version unreachable without deleting them.
    /// </summary>
    Task<T> GetOrCreateVersionedAsync<T>(string namespaceKey, string key, Func<Task<T>> factory, bool overwrite = false, double expirationInSeconds = 60);
    /// <summary>
    /// Returns the new version number, for example 3 after two earlier increments from 1.
    /// </summary>
    Task<long> IncrementNamespaceVersionAsync(string namespaceKey);
}
