/*
 * Keeps one authentication token for the whole process for ten minutes. It fetches the token by
 * posting the configured Security:MasterToken to the api-security service's /basic/authentication
 * endpoint. Callers check the cache without locking, then check again inside a one-slot semaphore,
 * so concurrent misses produce a single request. overwriteCache forces a fetch. When the fetch
 * fails or yields a blank token, a still-valid cached token is returned only if overwriteCache is
 * false; otherwise the result is null.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using obrono.lib.helpers.Extensions;
using obrono.lib.helpers.Models.Response;
using obrono.lib.helpers.Models.Response.Torlelin;
using obrono.lib.helpers.Services.Interfaces.General;

namespace obrono.lib.helpers.Helpers.General;

public static class GetKoToken
{
    /// <summary>
    /// One holder at a time, so only one refresh runs while the other callers wait.
    /// </summary>
    private static readonly SemaphoreSlim _lock = new(1, 1);
    private static string? _cachedToken;
    private static DateTime _cacheExpires = DateTime.MinValue;

    public static async Task<string?> GetAsync(
        IConfiguration configuration,
        IHttpClientService httpClientService,
        bool overwriteCache = false)
    {
        if (ShouldUseCache(overwriteCache))
        {
            return _cachedToken;
        }

        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Checked again because another caller may have refreshed the token while this one
            // waited.
            if (ShouldUseCache(overwriteCache))
            {
                return _cachedToken;
            }

            var baseUrl = UrlBaseApiHelper.GetBaseApiUrl(configuration, "api-security");
            var url = $"{baseUrl}/basic/authentication";
            var response = await httpClientService.PostRequest<string, AuthenticatedView, object>(url, configuration["Security:MasterToken"]).ConfigureAwait(false);
            if (!response.Result.IsSuccessStatusCode)
            {
                // With overwriteCache true, a failed refresh returns null even though a valid
                // token may still be cached.
                if (_cachedToken != null && DateTime.UtcNow < _cacheExpires && !overwriteCache)
                {
                    return _cachedToken;
                }

                return null;
            }

            var token = response.Ok?.token;
            if (string.IsNullOrWhiteSpace(token))
            {
                if (_cachedToken != null && DateTime.UtcNow < _cacheExpires && !overwriteCache)
                {
                    return _cachedToken;
                }

                return null;
            }

            _cachedToken = token;
            // The ten minutes count from this fetch and do not depend on any lifetime the token
            // itself carries.
            _cacheExpires = DateTime.UtcNow.AddMinutes(10);

            return _cachedToken;
        }
        finally
        {
            _lock.Release();
        }
    }

    private static bool ShouldUseCache(bool overwriteCache)
    {
        return !overwriteCache && _cachedToken != null && DateTime.UtcNow < _cacheExpires;
    }
}
