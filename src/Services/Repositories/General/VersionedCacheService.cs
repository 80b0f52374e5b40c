/*
 * Caches one value per generalKey, storeId and id in an IDistributedCache. The value is wrapped in
 * an envelope carrying the DB's last-update timestamp, so an entry counts as a hit only while that
 * timestamp equals what getLastUpdateFromDb reports. Each call first asks the DB for the
 * timestamp, then tries the cache, and on a miss loads the value and writes it back without
 * awaiting the write. Every cache operation goes through TryRedisAsync, which applies a timeout
 * and feeds a circuit breaker whose static state is shared by all instances and all T.
 */
using System;
using System.Text;
using System.Threading;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Distributed;
using Newtonsoft.Json;
using obrono.lib.helpers.Services.Interfaces.General;

namespace obrono.lib.helpers.Services.Repositories.General;

public class VersionedCacheService : IVersionedCacheService
{
    private readonly IDistributedCache _distributedCache;
    private readonly ILogService<VersionedCacheService> _logService;

    // Circuit breaker simples (compartilhado entre instâncias)
    private static int _consecutiveRedisFailures = 0;
    /// <summary>
    /// DateTime.MinValue means the breaker is closed. IsCircuitOpen compares this value against
    /// DateTime.UtcNow.
    /// </summary>
    private static DateTime _circuitOpenUntil = DateTime.MinValue;

    // Serialização “lean” para reduzir payload
    private static readonly JsonSerializerSettings JsonSettingsLean = new()
    {
        NullValueHandling = NullValueHandling.Ignore,
        DefaultValueHandling = DefaultValueHandling.Ignore,
        Formatting = Formatting.None
    };

    public VersionedCacheService(IDistributedCache distributedCache, ILogService<VersionedCacheService> logService)
    {
        _distributedCache = distributedCache;
        _logService = logService;
    }

    /// <summary>
    /// Follows the same flow as the plain overload, but stores gzip-compressed lean JSON, skips
    /// entries larger than maxCacheEntryBytes, and spreads the TTL by up to ttlJitterSeconds either
    /// way.
    /// </summary>
    public async Task<T?> GetAsync<T>(
        string generalKey,
        long storeId,
        string id,
        Func<(long StoreId, string Id), Task<DateTime?>> getLastUpdateFromDb,
        Func<(long StoreId, string Id), Task<T?>> getValueFromDb,
        int expirationMinutes = 5,
        int redisTimeoutMs = 600,          // ajuste do Redis
        int failureThreshold = 3,          // circuito breaker (opcional)
        int breakDurationSeconds = 30,     // circuito breaker (opcional)
        int maxCacheEntryBytes = 512 * 1024,   // 512KB alvo pós-Gzip
        int ttlJitterSeconds = 20              // jitter para evitar estouro simultâneo
    )
    {
        if (string.IsNullOrWhiteSpace(generalKey)) throw new ArgumentException("generalKey é obrigatório.", nameof(generalKey));
        if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("id é obrigatório.", nameof(id));
        if (getLastUpdateFromDb is null) throw new ArgumentNullException(nameof(getLastUpdateFromDb));
        if (getValueFromDb is null) throw new ArgumentNullException(nameof(getValueFromDb));
        if (expirationMinutes <= 0) expirationMinutes = 5;

        // The key has the shape generalKey:storeId:id, e.g. "product:7:abc", and both overloads
        // build it the same way.
        var cacheKey = $"{generalKey}:{storeId}:{id}";
        var keyTuple = (storeId, id);

        // 1) Obtém a última alteração no DB
        var dbLastUpdate = await getLastUpdateFromDb(keyTuple).ConfigureAwait(false);

        // 2) Se não há última alteração, limpa cache e retorna default
        if (dbLastUpdate is null)
        {
            // The removal is fire-and-forget: the caller gets default at once, getValueFromDb is
            // never called, and any cache error is absorbed by TryRedisAsync.
            _ = TryRedisAsync(async ct =>
            {
                await _distributedCache.RemoveAsync(cacheKey, ct).ConfigureAwait(false);
                return true;
            }, redisTimeoutMs, failureThreshold, breakDurationSeconds);
            return default;
        }

        // 3) Cache hit?
        if (!IsCircuitOpen())
        {
            // attempted is false when the breaker opened or the call threw or timed out.
            // isCacheValid is false for a missing, unreadable or outdated entry. In every one of
            // these cases the code falls through to the DB.
            var (attempted, (isCacheValid, cachedValue)) =
                await TryRedisAsync(async ct =>
                {
                    var gz = await _distributedCache.GetAsync(cacheKey, ct).ConfigureAwait(false);
                    if (gz is null || gz.Length == 0) return (false, default(T));
                    string json;
                    // Bytes that are not valid gzip, such as a plain JSON entry from the other
                    // overload, count as a miss. Because the exception is caught here,
                    // TryRedisAsync still records a success.
                    try { json = GzipHelper.Decompress(gz); }
                    catch { return (false, default(T)); }

                    var entryTyped = JsonConvert.DeserializeObject<CacheEnvelope<T>>(json);
                    // The exact timestamp match is the versioning rule: once the DB's last update
                    // moves, the old entry is ignored and replaced by the write below. A stored
                    // null Value is a valid hit and returns null without touching the DB.
                    if (entryTyped is not null && entryTyped.LastUpdate == dbLastUpdate.Value)
                        return (true, entryTyped.Value);

                    return (false, default(T));
                }, redisTimeoutMs, failureThreshold, breakDurationSeconds).ConfigureAwait(false);

            if (attempted && isCacheValid)
                return cachedValue;
        }
        else
        {
            _logService.LogWarning($"Redis circuit breaker aberto até {_circuitOpenUntil:u}, key={cacheKey}. Pulando cache.");
        }



        // 4) Cache miss/expirado: busca do DB e popula cache
        var freshValue = await getValueFromDb(keyTuple).ConfigureAwait(false);

        // A null freshValue is still cached, so later calls with the same timestamp return null
        // from the cache.
        var cacheEntry = new CacheEnvelope<T>
        {
            LastUpdate = dbLastUpdate.Value,
            Value = freshValue
        };

        // TTL com jitter
        var ttl = TimeSpan.FromMinutes(expirationMinutes);
        if (ttlJitterSeconds > 0)
        {
            // Next's upper bound is exclusive, so jitter runs from -ttlJitterSeconds to
            // +ttlJitterSeconds. With 5 minutes and 20 s, the TTL falls between 280 and 320 s.
            var jitter = TimeSpan.FromSeconds(Random.Shared.Next(-ttlJitterSeconds, ttlJitterSeconds + 1));
            ttl = ttl + jitter;
            // If a large jitter makes the TTL zero or negative (e.g. 1 minute with -90 s), the
            // un-jittered TTL is used instead.
            if (ttl <= TimeSpan.Zero) ttl = TimeSpan.FromMinutes(expirationMinutes);
        }

        var options = new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = ttl };

        // This write is not awaited, so freshValue is returned before the write finishes and an
        // immediate second call may still miss.
        _ = TryRedisAsync(async ct =>
        {
            var json = JsonConvert.SerializeObject(cacheEntry, JsonSettingsLean);
            var compressed = GzipHelper.Compress(json);

            // An oversized payload is skipped but reported as success, so it does not count toward
            // opening the breaker. Any older entry under the key stays until it expires.
            if (compressed.Length > maxCacheEntryBytes)
            {
                _logService.LogWarning($"[{cacheKey}] Payload comprimido {compressed.Length} bytes > limite {maxCacheEntryBytes}. Não será cacheado.");
                return true;
            }

            await _distributedCache.SetAsync(cacheKey, compressed, options, ct).ConfigureAwait(false);
            return true;
        }, redisTimeoutMs, failureThreshold, breakDurationSeconds);

        return freshValue;
    }

    // Mantido por compatibilidade; sem alterar o comportamento externo
    public async Task<T?> GetAsync<T>(
        string generalKey,
        long storeId,
        string id,
        Func<(long StoreId, string Id), Task<DateTime?>> getLastUpdateFromDb,
        Func<(long StoreId, string Id), Task<T?>> getValueFromDb,
        int expirationMinutes = 5,
        int redisTimeoutMs = 600,
        int failureThreshold = 3,
        int breakDurationSeconds = 30)
    {
        if (string.IsNullOrWhiteSpace(generalKey)) throw new ArgumentException("generalKey é obrigatório.", nameof(generalKey));
        if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("id é obrigatório.", nameof(id));
        if (getLastUpdateFromDb is null) throw new ArgumentNullException(nameof(getLastUpdateFromDb));
        if (getValueFromDb is null) throw new ArgumentNullException(nameof(getValueFromDb));
        if (expirationMinutes <= 0) expirationMinutes = 5;

        // Uses the same key and envelope as the compressed overload, but stores plain JSON with
        // default serializer settings and a fixed TTL, with no jitter or size cap.
        var cacheKey = $"{generalKey}:{storeId}:{id}";
        var keyTuple = (storeId, id);

        var dbLastUpdate = await getLastUpdateFromDb(keyTuple).ConfigureAwait(false);

        if (dbLastUpdate is null)
        {
            _ = TryRedisAsync(async ct =>
            {
                await _distributedCache.RemoveAsync(cacheKey, ct).ConfigureAwait(false);
                return true;
            }, redisTimeoutMs, failureThreshold, breakDurationSeconds);
            return default;
        }

        if (!IsCircuitOpen())
        {
            var (attempted, (isCacheValid, cachedValue)) =
            await TryRedisAsync(async ct =>
            {
                // Expects plain JSON text. A deserialization error escapes the action and is
                // counted by TryRedisAsync as a cache failure.
                var cachedJson = await _distributedCache.GetStringAsync(cacheKey, ct).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(cachedJson))
                    return (false, default(T));

                var entryTyped = JsonConvert.DeserializeObject<CacheEnvelope<T>>(cachedJson);
                if (entryTyped is not null && entryTyped.LastUpdate == dbLastUpdate.Value)
                    return (true, entryTyped.Value);

                return (false, default(T));
            }, redisTimeoutMs, failureThreshold, breakDurationSeconds).ConfigureAwait(false);

            if (attempted && isCacheValid)
                return cachedValue;
        }
        else
        {
            _logService.LogWarning($"Redis circuit breaker aberto até {_circuitOpenUntil:u}, key={cacheKey}. Pulando cache.");
        }

        // miss/expirado: busca DB e popula
        var freshValue = await getValueFromDb(keyTuple).ConfigureAwait(false);

        var cacheEntry = new CacheEnvelope<T>
        {
            LastUpdate = dbLastUpdate.Value,
            Value = freshValue
        };

        var options = new DistributedCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(expirationMinutes)
        };

        _ = TryRedisAsync(async ct =>
        {
            var json = JsonConvert.SerializeObject(cacheEntry);
            await _distributedCache.SetStringAsync(cacheKey, json, options, ct).ConfigureAwait(false);
            return true;
        }, redisTimeoutMs, failureThreshold, breakDurationSeconds);
        return freshValue;
    }

    private static bool IsCircuitOpen() => DateTime.UtcNow < _circuitOpenUntil;

    private void RegisterRedisSuccess()
    {
        if (_consecutiveRedisFailures > 0)
            _logService.LogInformation($"Redis recuperado após {_consecutiveRedisFailures} falhas.");
        // Resets the shared counter and closes the breaker, so a single success after an outage
        // fully re-enables caching.
        Interlocked.Exchange(ref _consecutiveRedisFailures, 0);
        _circuitOpenUntil = DateTime.MinValue;
    }

    private void RegisterRedisFailure(int failureThreshold, int breakDurationSeconds, Exception ex)
    {
        var failures = Interlocked.Increment(ref _consecutiveRedisFailures);
        _logService.LogError($"Falha ao acessar Redis (#{failures}). Erro: {ex.Message}");

        // With the default threshold of 3, the third consecutive failure opens the breaker for
        // breakDurationSeconds. The counter is not reset at that point, so after the break the
        // next failure reopens it at once. A threshold of 1 or less opens the breaker on the first
        // failure.
        if (failures >= failureThreshold)
        {
            _circuitOpenUntil = DateTime.UtcNow.AddSeconds(breakDurationSeconds);
            _logService.LogWarning($"Redis circuit breaker aberto por {breakDurationSeconds}s após {failures} falhas.");
        }
    }

    private async Task<(bool attempted, T? value)> TryRedisAsync<T>(
        Func<CancellationToken, Task<T>> action,
        int redisTimeoutMs,
        int failureThreshold,
        int breakDurationSeconds)
    {
        // While the breaker is open, nothing is attempted and the failure count stays unchanged.
        if (IsCircuitOpen())
            return (false, default);

        using var cts = new CancellationTokenSource();
        // The timeout is at least 50 ms. If the action honours the token, cancellation surfaces as
        // an exception and is recorded as a failure.
        cts.CancelAfter(TimeSpan.FromMilliseconds(Math.Max(50, redisTimeoutMs)));

        try
        {
            var result = await action(cts.Token).ConfigureAwait(false);
            RegisterRedisSuccess();
            return (true, result);
        }
        catch (Exception ex)
        {
            // Every exception, including timeouts and serialization errors, is swallowed here and
            // turned into (false, default).
            RegisterRedisFailure(failureThreshold, breakDurationSeconds, ex);
            return (false, default);
        }
    }

    // Gzip helpers para comprimir JSON
    private static class GzipHelper
    {
        public static byte[] Compress(string text)
        {
            var raw = Encoding.UTF8.GetBytes(text);
            using var output = new MemoryStream();
            // The GZipStream must be disposed before ToArray so the gzip trailer is flushed.
            // leaveOpen keeps the MemoryStream usable after that.
            using (var gzip = new GZipStream(output, CompressionLevel.Fastest, leaveOpen: true))
                gzip.Write(raw, 0, raw.Length);
            return output.ToArray();
        }

        public static string Decompress(byte[] gz)
        {
            using var input = new MemoryStream(gz);
            using var gzip = new GZipStream(input, CompressionMode.Decompress);
            using var output = new MemoryStream();
            gzip.CopyTo(output);
            return Encoding.UTF8.GetString(output.ToArray());
        }
    }

    /// <summary>
    /// This is the stored shape of each entry. LastUpdate is the version stamp compared against the
    /// DB on every read.
    /// </summary>
    private sealed class CacheEnvelope<T>
    {
        public DateTime LastUpdate { get; set; }
        public T? Value { get; set; }
    }
}
