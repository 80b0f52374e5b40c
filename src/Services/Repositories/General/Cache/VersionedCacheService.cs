using obrono.lib.helpers.Services.Interfaces.General.Cache;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;

namespace obrono.lib.helpers.Services.Repositories.General.Cache;

/// <summary>
/// Read-through cache. A cached entry is served only when its stored LastUpdate equals the
/// timestamp the database returns now. Otherwise the value is reloaded from the database and
/// rewritten.
/// </summary>
public class VersionedCacheService : IVersionedCacheService
{
    private readonly IDistributedCache _distributedCache;
    private readonly ILogService<VersionedCacheService> _logService;
    private readonly IConfiguration _configuration;

    // Estado estático compartilhado entre threads
    private static int _consecutiveRedisFailures = 0;
    /// <summary>
    /// Breaker state is static, so failures on any key from any instance count toward one threshold
    /// and open the breaker for every caller.
    /// </summary>
    private static DateTime _circuitOpenUntil = DateTime.MinValue;

    // Serializer compartilhado entre operações.
    // NullValueHandling.Ignore e DefaultValueHandling.Ignore: omitem nulos e valores padrão — carga menor.
    // Formatting.None: remove espaços, tabulações e quebras de linha (minifica o JSON).
    private static readonly JsonSerializerSettings JsonSettingsLean = new() { NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore, Formatting = Formatting.None };

    public VersionedCacheService(
        IDistributedCache distributedCache,
        ILogService<VersionedCacheService> logService,
        IConfiguration configuration)
    {
        _distributedCache = distributedCache;
        _logService = logService;
        _configuration = configuration;
    }

    /*
     Implementação: envelope JSON que carrega o LastUpdate e o Value T
     Pivô: timestamp de última atualização vindo do banco (ex.: UpdatedAt da entidade Style).
        Se o valor em cache tiver outro LastUpdate, é descartado e recarregado do banco.
        Na outra ponta, garantia de que o objeto não ficará mais que expirationMinutes (± jitter) no cache.
    */
    public async Task<T?> GetAsync<T>(
        string generalKey,
        long storeId,
        string id,
        Func<(long, string), Task<DateTime?>> getLastUpdateFromDb,
        Func<(long, string), Task<T?>> getValueFromDb,
        int expirationMinutes = 5,
        int redisTimeoutMs = 600,
        int failureThreshold = 3,
        int breakDurationSeconds = 30,
        int maxCacheEntryBytes = 512 * 1024,    // 512 KB
        int ttlJitterSeconds = 20
    )
    {
        if (string.IsNullOrWhiteSpace(generalKey))
            throw new ArgumentException("generalKey é obrigatório.", nameof(generalKey));
        if (string.IsNullOrWhiteSpace(id))
            throw new ArgumentException("id é obrigatório.", nameof(id));
        if (getLastUpdateFromDb == null)
            throw new ArgumentNullException(nameof(getLastUpdateFromDb));
        if (getValueFromDb == null)
            throw new ArgumentNullException(nameof(getValueFromDb));
        // A non-positive expiration falls back to 5 minutes.
        if (expirationMinutes <= 0)
            expirationMinutes = 5;

        // Example key: generalKey "style", store 42 and id "abc" give "style:42:abc".
        var cacheKey = $"{generalKey}:{storeId}:{id}";
        var keyTuple = (storeId, id);

        // -----------------------------------
        // 1) Query ao banco: LIGHT
        // -----------------------------------
        var dbLastUpdate = await getLastUpdateFromDb(keyTuple).ConfigureAwait(false);
        // A null timestamp means there is nothing to serve. The stale entry is removed without
        // awaiting, and the caller gets default.
        if (dbLastUpdate is null)
        {
            // Não cacheia erro: remove rapidamente a chave para evitar lixo
            _ = TryRedisAsync(async (token) =>
            {
                await _distributedCache.RemoveAsync(cacheKey, token).ConfigureAwait(false);
                return true;
            }, redisTimeoutMs, failureThreshold, breakDurationSeconds);

            return default;
        }

        // ---------------------------------------------
        // 2) Se redis não está em circuit breaker -> CACHE
        // ---------------------------------------------
        if (!IsCircuitOpen())
        {
            // Corrupt gzip or a timestamp mismatch counts as a plain miss. A JSON deserialization
            // exception escapes to TryRedisAsync and counts as a breaker failure.
            var redisReadResult = await TryRedisAsync(async (token) =>
            {
                var storedBytes = await _distributedCache.GetAsync(cacheKey, token).ConfigureAwait(false);
                if (storedBytes is null || storedBytes.Length == 0)
                    return new { Hit = false, Value = default(T?) };

                string decompressed;
                try { decompressed = GzipHelper.Decompress(storedBytes); }
                catch { return new { Hit = false, Value = default(T?) }; }

                var envelope = JsonConvert.DeserializeObject<CacheEnvelope<T>>(decompressed);

                // Compared with ==, so any difference in the database timestamp, however small, is
                // a miss.
                if (envelope != null && envelope.LastUpdate == dbLastUpdate.Value)
                    return new { Hit = true, Value = envelope.Value };

                return new { Hit = false, Value = default(T?) };
            }, redisTimeoutMs, failureThreshold, breakDurationSeconds)
            .ConfigureAwait(false);
            // A failed or timed-out read falls through to the database exactly like a miss.
            if (redisReadResult.Success && redisReadResult.Result.Hit)
                return redisReadResult.Result.Value!;
        }
        else _logService.LogWarning($"Redis circuit breaker aberto até {_circuitOpenUntil:u}, key={cacheKey}. Pulando cache.");

        // -----------------------------------
        // 3) Cache miss ou Redis indisponível: busca do banco e repopula o Redis
        // -----------------------------------
        var payload = await getValueFromDb(keyTuple).ConfigureAwait(false);
        // A null payload is cached too. It is later served as a hit returning null.
        var cacheEntry = new CacheEnvelope<T>
        {
            LastUpdate = dbLastUpdate.Value,
            Value = payload
        };

        // Prepara TTL com jitter
        var ttl = TimeSpan.FromMinutes(expirationMinutes);


        /*
         * Jitter de TTL (anti-stampede):
         * Para desalinhar os tempos de expiração de chaves que nasceram ao mesmo tempo, aplica-se um deslocamento aleatório no absoluteTtl.
         *
         * Definir ttlJitterSeconds para 0 desativa (ex.: itens “de referência” longos).
         */
        if (ttlJitterSeconds > 0)
        {
            // The upper bound of Next is exclusive, hence +1. Example: 5 minutes with 20 s of
            // jitter gives a TTL from 4:40 to 5:20.
            var jitter = TimeSpan.FromSeconds(Random.Shared.Next(-ttlJitterSeconds, ttlJitterSeconds + 1));
            ttl += jitter; // adianta/atrasa um pouco a expiração
            // Reached only when negative jitter exceeds the base TTL.
            if (ttl <= TimeSpan.Zero) ttl = TimeSpan.FromMinutes(expirationMinutes); // proteção
        }

        var options = new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = ttl };


        // ----------------------------
        // Grava no Redis (update).
        // ----------------------------
        _ = TryRedisAsync(async (token) =>
        {
            // Not awaited: the caller gets the database value immediately, and a write failure
            // only affects the breaker counters.
            var bytes = GzipHelper.Compress(JsonConvert.SerializeObject(cacheEntry, JsonSettingsLean));
            // The limit applies to the compressed size. Oversized entries return true, so skipping
            // them does not count as a failure.
            if (bytes.Length > maxCacheEntryBytes)
            {
                _logService.LogWarning($"[{cacheKey}] Payload comprimido {bytes.Length} bytes > limite {maxCacheEntryBytes}. Não será cacheado.");
                // skip caching to protect Redis memory
                return true;
            }
            await _distributedCache.SetAsync(cacheKey, bytes, options, token).ConfigureAwait(false);
            return true;
        }, redisTimeoutMs,
        failureThreshold, breakDurationSeconds);

        return payload; // retorna sempre o valor do DB (estamos seguros que está correto)
    }


    // Helpers
    private static bool IsCircuitOpen()
    { return DateTime.UtcNow < _circuitOpenUntil; }

    /// <summary>
    /// One success resets the count and closes the breaker immediately.
    /// </summary>
    private void RegisterRedisSuccess()
    {
        if (_consecutiveRedisFailures > 0)
            _logService.LogInformation($"Redis recuperado após {_consecutiveRedisFailures} falhas.");
        Interlocked.Exchange(ref _consecutiveRedisFailures, 0);
        _circuitOpenUntil = DateTime.MinValue;
    }

    /// <summary>
    /// With threshold 3 and 30 s, the third consecutive failure opens the breaker for 30 s. The
    /// count is reset only on success, so the first failure after the break reopens it.
    /// </summary>
    private void RegisterRedisFailure(int failureThreshold, int breakDurationSeconds, Exception ex)
    {
        var failures = Interlocked.Increment(ref _consecutiveRedisFailures);
        _logService.LogError($"Falha ao acessar Redis (#{failures}). Erro: {ex.Message}");

        if (failures >= failureThreshold)
        {
            _circuitOpenUntil = DateTime.UtcNow.AddSeconds(breakDurationSeconds);
            _logService.LogWarning($"Redis circuit breaker aberto por {breakDurationSeconds}s após {failures} falhas.");
        }
    }

    /// <summary>
    /// Returns (false, default) without running the action while the breaker is open. A timeout
    /// counts as a failure.
    /// </summary>
    private async Task<(bool Success, T? Result)> TryRedisAsync<T>(
        Func<CancellationToken, Task<T>> action,
        int redisTimeoutMs,
        int failureThreshold,
        int breakDurationSeconds)
    {
        if (IsCircuitOpen())
            return (false, default);

        using var cts = new CancellationTokenSource();
        // The timeout never drops below 100 ms, e.g. 50 becomes 100.
        cts.CancelAfter(TimeSpan.FromMilliseconds(Math.Max(100, redisTimeoutMs)));

        try
        {
            var result = await action(cts.Token).ConfigureAwait(false);
            RegisterRedisSuccess();
            return (true, result);
        }
        catch (Exception ex)
        {
            RegisterRedisFailure(failureThreshold, breakDurationSeconds, ex);
            return (false, default);
        }
    }

    #region Helper Classes
    // ==========================================================
    // Envelope
    // ==========================================================
    private sealed class CacheEnvelope<T>
    {
        /// <summary>
        /// Must match the database timestamp exactly for the entry to be served.
        /// </summary>
        public DateTime LastUpdate { get; set; }
        public T? Value { get; set; }
    }
    #endregion

    private static class GzipHelper
    {
        public static byte[] Compress(string text)
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(text);
            using var outStream = new MemoryStream();
            // The gzip stream is disposed before ToArray so its trailer is written. leaveOpen
            // keeps outStream readable after disposal.
            using (var gzip = new GZipStream(outStream, CompressionLevel.Fastest, leaveOpen: true))
                gzip.Write(bytes, 0, bytes.Length);
            return outStream.ToArray();
        }
        public static string Decompress(byte[] gz)
        {
            using var inStream = new MemoryStream(gz);
            using var gzip = new GZipStream(inStream, CompressionMode.Decompress);
            using var outStream = new MemoryStream();
            gzip.CopyTo(outStream);
            return System.Text.Encoding.UTF8.GetString(outStream.ToArray());
        }
    }
}
