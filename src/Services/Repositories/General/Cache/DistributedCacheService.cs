/*
 * Caches JSON-serialized values in an IDistributedCache under keys built with the environment, and
 * supports group invalidation through per-namespace version numbers. GetOrCreateVersionedAsync
 * reads the namespace's version from namespace-version:<namespace>, seeding it to 1 when needed.
 * It embeds that version in a data key of the form v<version>:<namespace>:<key> and passes that
 * key to GetOrCreateAsync. Raising the version makes later reads miss the old entries, which then
 * leave only by expiry. GetOrCreateAsync records hits, misses, fills, overwrites and fill latency
 * per feature label.
 */
using System.Diagnostics.Metrics;
using obrono.lib.helpers.Services.Interfaces.General.Cache;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;

namespace obrono.lib.helpers.Services.Repositories.General.Cache;

public sealed class DistributedCacheService : IDistributedCacheService
{
    private static readonly Meter Meter = new("obrono.lib.helpers.cache", "1.0.0");
    private static readonly Counter<long> HitCounter = Meter.CreateCounter<long>("cache_distributed_hit");
    private static readonly Counter<long> MissCounter = Meter.CreateCounter<long>("cache_distributed_miss");
    private static readonly Counter<long> FillCounter = Meter.CreateCounter<long>("cache_distributed_fill");
    private static readonly Counter<long> OverwriteCounter = Meter.CreateCounter<long>("cache_distributed_overwrite");
    private static readonly Histogram<double> FillLatencyMs = Meter.CreateHistogram<double>("cache_distributed_fill_latency_ms");

    private readonly IDistributedCache _distributedCache;
    private readonly string _environmentKey;

    public DistributedCacheService(IDistributedCache distributedCache, IConfiguration configuration)
    {
        _distributedCache = distributedCache;
        var environment = configuration?["PROGRAM:ENVIRONMENT"] ?? configuration?["ASPNETCORE_ENVIRONMENT"];
        _environmentKey = CacheKeyBuilder.NormalizeEnvironment(environment);
    }

    public async Task<T?> GetOrCreateAsync<T>(string key, Func<Task<T?>> factory, bool overwrite = false, double expirationInSeconds = 60)
    {
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("Key cannot be null or empty.", nameof(key));

        if (factory == null)
            throw new ArgumentNullException(nameof(factory));

        var resolvedKey = CacheKeyBuilder.BuildKey(key, _environmentKey);
        var resolvedExpirationInSeconds = CacheTtlCatalog.ResolveExpirationInSeconds(resolvedKey, expirationInSeconds);
        var feature = CacheKeyFeatureExtractor.ExtractFeature(resolvedKey);

        // The entry is removed before the read, so the read below misses and the factory runs
        // again.
        if (overwrite)
        {
            await _distributedCache.RemoveAsync(resolvedKey).ConfigureAwait(false);
            OverwriteCounter.Add(1, new KeyValuePair<string, object?>("feature", feature));
        }

        var cached = await _distributedCache.GetAsync(resolvedKey).ConfigureAwait(false);
        // An empty byte array counts as a miss, the same as a missing entry.
        if (cached is { Length: > 0 })
        {
            HitCounter.Add(1, new KeyValuePair<string, object?>("feature", feature));
            var serializedData = System.Text.Encoding.UTF8.GetString(cached);
            // Hits are deserialized back to T with Newtonsoft.Json, the same serializer the fill
            // path uses.
            return JsonConvert.DeserializeObject<T>(serializedData);
        }

        MissCounter.Add(1, new KeyValuePair<string, object?>("feature", feature));
        var startedAt = System.Diagnostics.Stopwatch.GetTimestamp();

        var value = await factory().ConfigureAwait(false);
        // A null result is returned without being stored, so the next call runs the factory again.
        if (value == null)
            return default;

        var serializedValue = JsonConvert.SerializeObject(value);
        var bytes = System.Text.Encoding.UTF8.GetBytes(serializedValue);

        var options = new DistributedCacheEntryOptions();
        // The catalog returns a positive number for any input, so every entry gets an absolute
        // lifetime from now.
        if (resolvedExpirationInSeconds > 0)
        {
            options.AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(resolvedExpirationInSeconds);
        }

        await _distributedCache.SetAsync(resolvedKey, bytes, options).ConfigureAwait(false);
        FillCounter.Add(1, new KeyValuePair<string, object?>("feature", feature));
        FillLatencyMs.Record(System.Diagnostics.Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds, new KeyValuePair<string, object?>("feature", feature));

        return value;
    }

    public async Task<T?> GetOrCreateVersionedAsync<T>(string namespaceKey, string key, Func<Task<T?>> factory, bool overwrite = false, double expirationInSeconds = 60)
    {
        if (string.IsNullOrWhiteSpace(namespaceKey))
            throw new ArgumentException("Namespace key cannot be null or empty.", nameof(namespaceKey));

        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("Key cannot be null or empty.", nameof(key));

        if (factory == null)
            throw new ArgumentNullException(nameof(factory));

        var normalizedNamespace = BuildNamespacedSegment(namespaceKey);
        // Keys that look versioned are only lowercased and keep any surrounding whitespace. All
        // other keys are also trimmed.
        var normalizedKey = CacheKeyBuilder.LooksLikeVersionedKey(key) ? key.ToLowerInvariant() : key.Trim().ToLowerInvariant();

        if (overwrite)
        {
            // Overwrite bumps the namespace version instead of deleting one entry. This
            // invalidates every key under the namespace, which is why the inner call below passes
            // overwrite as false.
            _ = await IncrementNamespaceVersionAsync(normalizedNamespace).ConfigureAwait(false);
        }

        var version = await GetNamespaceVersionAsync(normalizedNamespace).ConfigureAwait(false);
        var versionedKey = BuildVersionedDataKey(normalizedNamespace, version, normalizedKey);

        // The lifetime is resolved again inside, against the versioned key, whose namespace part
        // carries the feature segments the catalog looks for.
        return await GetOrCreateAsync(versionedKey, factory, overwrite: false, expirationInSeconds: expirationInSeconds).ConfigureAwait(false);
    }

    public async Task<long> IncrementNamespaceVersionAsync(string namespaceKey)
    {
        if (string.IsNullOrWhiteSpace(namespaceKey))
            throw new ArgumentException("Namespace key cannot be null or empty.", nameof(namespaceKey));

        var normalizedNamespace = BuildNamespacedSegment(namespaceKey);
        var versionKey = BuildNamespaceVersionKey(normalizedNamespace);
        var current = await GetNamespaceVersionAsync(normalizedNamespace).ConfigureAwait(false);

        // A namespace with no valid version reads as 1 and is seeded, so the first increment
        // writes 2.
        var nextVersion = current + 1;
        await _distributedCache.SetStringAsync(versionKey, nextVersion.ToString()).ConfigureAwait(false);
        return nextVersion;
    }

    private async Task<long> GetNamespaceVersionAsync(string namespaceKey)
    {
        var versionKey = BuildNamespaceVersionKey(namespaceKey);
        var raw = await _distributedCache.GetStringAsync(versionKey).ConfigureAwait(false);

        // Missing, non-numeric, zero or negative values are replaced by 1 and written back without
        // expiration options, so every namespace reads a version of at least 1.
        if (long.TryParse(raw, out var value) && value > 0)
        {
            return value;
        }

        await _distributedCache.SetStringAsync(versionKey, "1").ConfigureAwait(false);
        return 1;
    }

    private static string BuildNamespaceVersionKey(string namespaceKey)
    {
        return $"namespace-version:{namespaceKey}".ToLowerInvariant();
    }

    private static string BuildVersionedDataKey(string namespaceKey, long version, string key)
    {
        // For the namespace v1:prod:store:42:products, version 3 and key list, the data key is
        // v3:v1:prod:store:42:products:list.
        return $"v{version}:{namespaceKey}:{key}".ToLowerInvariant();
    }

    private string BuildNamespacedSegment(string namespaceKey)
    {
        var normalized = namespaceKey.Trim().Trim(':').ToLowerInvariant();
        // A namespace that already starts with v1: is taken as built and keeps its own
        // environment. Any other namespace gets v1 and this service's environment prepended.
        // Because the result starts with v1:, normalizing it again, as
        // IncrementNamespaceVersionAsync does when called from GetOrCreateVersionedAsync, leaves
        // it unchanged.
        if (normalized.StartsWith("v1:", StringComparison.Ordinal))
        {
            return normalized;
        }

        return $"v1:{_environmentKey}:{normalized}";
    }
}
