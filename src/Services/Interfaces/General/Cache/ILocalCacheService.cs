/*
 * Contract for a local cache that returns a stored value or builds it with an async factory.
 */
namespace obrono.lib.helpers.Services.Interfaces.General.Cache;

using System;
using System.Threading.Tasks;

public interface ILocalCacheService
{
    Task<T> GetOrCreateAsync<T>(
        string key, 
        Func<Task<T>> factory, 
        bool overwrite = false, 
        double expirationInSeconds = 60);
}
