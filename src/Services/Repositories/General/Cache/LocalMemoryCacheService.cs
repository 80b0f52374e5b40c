/*
 * Caches values as live objects in an IMemoryCache under the caller's key exactly as given, with
 * sliding expiration and an estimated size on each entry. The factory runs only on a miss, or
 * after an overwrite has removed the entry. Null results are never stored. Hits, misses, fills,
 * overwrites and fill latency are recorded per feature label.
 */
using System.Diagnostics.Metrics;
using obrono.lib.helpers.Services.Interfaces.General.Cache;
using Microsoft.Extensions.Caching.Memory;

namespace obrono.lib.helpers.Services.Repositories.General.Cache;

public sealed class LocalMemoryCacheService : ILocalCacheService
{
    private static readonly Meter Meter = new("obrono.lib.helpers.cache", "1.0.0");
    private static readonly Counter<long> HitCounter = Meter.CreateCounter<long>("cache_local_hit");
    private static readonly Counter<long> MissCounter = Meter.CreateCounter<long>("cache_local_miss");
    private static readonly Counter<long> FillCounter = Meter.CreateCounter<long>("cache_local_fill");
    private static readonly Counter<long> OverwriteCounter = Meter.CreateCounter<long>("cache_local_overwrite");
    private static readonly Histogram<double> FillLatencyMs = Meter.CreateHistogram<double>("cache_local_fill_latency_ms");
    private readonly IMemoryCache _memoryCache;

    public LocalMemoryCacheService(IMemoryCache memoryCache)
    {
        _memoryCache = memoryCache;
    }

    public async Task<T?> GetOrCreateAsync<T>(string key, Func<Task<T?>> factory, bool overwrite = false, double expirationInSeconds = 60)
    {
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("Key cannot be null or empty.", nameof(key));

        if (factory == null)
            throw new ArgumentNullException(nameof(factory));

        if (overwrite)
        {
            _memoryCache.Remove(key);
            OverwriteCounter.Add(1, new KeyValuePair<string, object?>("feature", CacheKeyFeatureExtractor.ExtractFeature(key)));
        }

        if (_memoryCache.TryGetValue(key, out T? cachedValue))
        {
            HitCounter.Add(1, new KeyValuePair<string, object?>("feature", CacheKeyFeatureExtractor.ExtractFeature(key)));
            // A hit returns the stored instance itself, so for reference types a caller that
            // mutates it changes the cached value.
            return cachedValue;
        }

        var feature = CacheKeyFeatureExtractor.ExtractFeature(key);
        MissCounter.Add(1, new KeyValuePair<string, object?>("feature", feature));
        var startedAt = System.Diagnostics.Stopwatch.GetTimestamp();

        var value = await factory().ConfigureAwait(false);
        if (value == null)
            return default;

        var options = new MemoryCacheEntryOptions();
        if (expirationInSeconds > 0)
        {
            // Under sliding expiration each hit pushes the expiry out again, so an entry that is
            // read often can stay indefinitely.
            options.SlidingExpiration = TimeSpan.FromSeconds(expirationInSeconds);
        }

        // Every entry gets a Size, which an IMemoryCache configured with a SizeLimit requires. The
        // value is the rough byte estimate below.
        options.Size = EstimateSizeInBytes(key, value);

        _memoryCache.Set(key, value, options);
        FillCounter.Add(1, new KeyValuePair<string, object?>("feature", feature));
        FillLatencyMs.Record(System.Diagnostics.Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds, new KeyValuePair<string, object?>("feature", feature));
        return value;
    }

    /// <summary>
    /// Counts about 24 bytes plus 2 per character for strings, fixed per-item guesses for
    /// collections, and 1024 for anything else. For example, a 10-character key with a 100-byte
    /// array gives 44 + 24 + 100 = 168.
    /// </summary>
    private static long EstimateSizeInBytes<T>(string key, T value)
    {
        long size = SizeOfString(key);

        if (value is null)
            return size;

        // Raw size for common memory shapes.
        if (value is string s)
            return size + SizeOfString(s);

        // Arrays and dictionaries also implement ICollection, so they must be tested before it.
        // Otherwise arrays would get the flat 128 plus 64 per item instead of their real length.
        if (value is byte[] bytes)
            return size + 24 + bytes.Length;

        if (value is int[] ints)
            return size + 24 + ints.Length * 4L;

        if (value is System.Collections.IDictionary dictionary)
        {
            size += 256;
            size += dictionary.Count * 128;
            return size;
        }

        if (value is System.Collections.ICollection collection)
        {
            size += 128;
            size += collection.Count * 64;
            return size;
        }

        // Fixed fallback estimate for any other shape.
        size += 1024;
        return size;
    }

    private static long SizeOfString(string s)
    {
        return 24 + s.Length * 2L;
    }
}
