/*
 * Acts as the front door of the cache. It builds a full key from the caller's key, the environment
 * and an optional namespace, and resolves a lifetime for it. CacheMemoryType then decides whether
 * the request goes to the local memory cache, to the distributed cache, or straight to the
 * factory. Distributed requests use namespace versioning when a namespace is given, or when the
 * key has the form v<n>[:env]:store:<numeric id>:<feature>:<rest>. Under versioning, bumping one
 * version invalidates a whole feature scope. Overwrites are counted per feature before the call is
 * handed on.
 */
using System.Diagnostics.Metrics;
using obrono.lib.helpers.Services.Interfaces.General.Cache;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace obrono.lib.helpers.Services.Repositories.General.Cache;

public sealed class CacheService : IMemoryCacheService
{
    /// <summary>
    /// The meter name and version match those of the local and distributed services, so all cache
    /// instruments are published under one meter.
    /// </summary>
    private static readonly Meter Meter = new("obrono.lib.helpers.cache", "1.0.0");
    private static readonly Counter<long> BypassCounter = Meter.CreateCounter<long>("cache_bypass_total");
    private readonly ILocalCacheService _local;
    private readonly IDistributedCacheService _distributed;
    private readonly string _environmentKey;

    public CacheService(ILocalCacheService local, IDistributedCacheService distributed, IConfiguration configuration)
    {
        _local = local;
        _distributed = distributed;
        // PROGRAM:ENVIRONMENT wins over ASPNETCORE_ENVIRONMENT. With a null configuration both
        // values are null, and CacheKeyBuilder normalizes that.
        var environment = configuration?["PROGRAM:ENVIRONMENT"] ?? configuration?["ASPNETCORE_ENVIRONMENT"];
        _environmentKey = CacheKeyBuilder.NormalizeEnvironment(environment);
    }

    public async Task<T?> GetFromCacheOrDbAsync<T>(string key, Func<Task<T?>> factory, bool overwrite = false, double expirationInSeconds = 60, CacheMemoryType cacheMemoryType = CacheMemoryType.Memory, string? namespaceKey = null)
    {
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("Key cannot be null or empty.", nameof(key));

        var fullKey = CacheKeyBuilder.BuildKey(key, _environmentKey, namespaceKey);
        // A positive expirationInSeconds is used as given. Zero or less lets the catalog pick a
        // lifetime from the feature segments in the full key.
        var effectiveExpiration = CacheTtlCatalog.ResolveExpirationInSeconds(fullKey, expirationInSeconds);
        var feature = CacheKeyFeatureExtractor.ExtractFeature(fullKey);

        if (overwrite)
        {
            BypassCounter.Add(1, new KeyValuePair<string, object?>("feature", feature));
        }

        switch (cacheMemoryType)
        {
            case CacheMemoryType.Memory:
                return await _local.GetOrCreateAsync(fullKey, factory, overwrite, effectiveExpiration).ConfigureAwait(false);

            case CacheMemoryType.Distributed:
                // For a specific feature scope, use explicit namespace version increment.
                if (!string.IsNullOrWhiteSpace(namespaceKey))
                {
                    // This call receives the caller's raw key, not fullKey, because the
                    // distributed service builds its own versioned key from the namespace and the
                    // key.
                    return await _distributed.GetOrCreateVersionedAsync(namespaceKey, key, factory, overwrite, effectiveExpiration).ConfigureAwait(false);
                }

                return await GetDistributedValueAsync(key, fullKey, factory, overwrite, effectiveExpiration).ConfigureAwait(false);

            default:
                // Any other CacheMemoryType value skips caching and runs the factory on every
                // call.
                return await factory().ConfigureAwait(false);
        }
    }

    private async Task<T?> GetDistributedValueAsync<T>(string originalKey, string fullKey, Func<Task<T?>> factory, bool overwrite, double expirationInSeconds)
    {
        // The raw key is tried first and the built key second, so a store-form key matches whether
        // it was passed in directly or only appears after the builder adds its parts.
        if (TryExtractStoreFeatureNamespace(originalKey, out var namespaceKey, out var logicalKey)
            || TryExtractStoreFeatureNamespace(fullKey, out namespaceKey, out logicalKey))
        {
            return await _distributed.GetOrCreateVersionedAsync(namespaceKey!, logicalKey!, factory, overwrite, expirationInSeconds).ConfigureAwait(false);
        }

        return await _distributed.GetOrCreateAsync(fullKey, factory, overwrite, expirationInSeconds).ConfigureAwait(false);
    }

    /// <summary>
    /// Example: v1:dev:store:42:products:list:page:2 gives the namespace store:42:products and the
    /// logical key list:page:2. The method returns false for a first segment that is not a version,
    /// a segment that is not store, a non-numeric id, or nothing after the feature.
    /// </summary>
    private static bool TryExtractStoreFeatureNamespace(string key, out string? namespaceKey, out string? logicalKey)
    {
        namespaceKey = null;
        logicalKey = null;

        if (string.IsNullOrWhiteSpace(key))
            return false;

        var segments = key.Trim().Trim(':').Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (segments.Length < 5)
            return false;

        var cursor = 0;
        if (!LooksLikeVersion(segments[cursor]))
            return false;

        // Optional env segment e.g. v1:dev:...
        if (segments.Length > 5 && IsKnownEnvironment(segments[cursor + 1]))
        {
            // The environment segment is skipped only when there are more than five segments,
            // leaving room for at least one logical segment. With exactly five segments, an
            // environment segment stays in place and the store check below fails.
            cursor++;
        }

        if (!segments[cursor + 1].Equals("store", StringComparison.OrdinalIgnoreCase))
            return false;

        var tenantId = segments[cursor + 2];
        if (!long.TryParse(tenantId, out _))
            return false;

        var feature = segments[cursor + 3].ToLowerInvariant();
        var logicalSegments = segments.Skip(cursor + 4).ToArray();
        if (logicalSegments.Length == 0)
            return false;

        namespaceKey = $"store:{tenantId}:{feature}";
        logicalKey = string.Join(":", logicalSegments).ToLowerInvariant();
        return true;
    }

    private static bool LooksLikeVersion(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;
        if (!value.StartsWith("v", StringComparison.OrdinalIgnoreCase))
            return false;

        // v1 and V12 pass. A bare v fails, because an empty string does not parse.
        return int.TryParse(value[1..], out _);
    }

    private static bool IsKnownEnvironment(string value)
    {
        return value.Equals("dev", StringComparison.OrdinalIgnoreCase)
               || value.Equals("prod", StringComparison.OrdinalIgnoreCase)
               || value.Equals("local", StringComparison.OrdinalIgnoreCase);
    }
}
