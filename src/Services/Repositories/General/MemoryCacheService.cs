using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Caching.Memory;
using StackExchange.Redis;
using System.Reflection;
using Newtonsoft.Json;
using obrono.lib.helpers.Services.Interfaces.General;

namespace obrono.lib.helpers.Services.Repositories.General;

/// <summary>
/// Selects the store used by GetFromCacheOrDbAsync; None skips caching and always calls the
/// factory.
/// </summary>
public enum CacheMemoryType
{
    Memory,
    Redis,
    None
}

public class MemoryCacheService : IMemoryCacheService
{
    private readonly IConfiguration _configuration;
    private readonly IMemoryCache _memoryCache;

    public MemoryCacheService(IConfiguration configuration, IMemoryCache memoryCache)
    {
        _configuration = configuration;
        _memoryCache = memoryCache;
    }

    /// <summary>
    /// Obtém um valor do cache ou do banco de dados, com base no tipo de cache especificado.
    /// </summary>
    /// <typeparam name="T">Tipo do valor a ser recuperado do cache ou do banco de dados.</typeparam>
    /// <param name="key">Chave usada para armazenar ou recuperar o valor do cache.</param>
    /// <param name="factory">Função assíncrona usada para buscar o valor do banco de dados caso ele não esteja no cache.</param>
    /// <param name="overwrite">Se verdadeiro, sobrescreve o valor existente no cache antes de buscar novamente o valor do banco de dados.</param>
    /// <param name="expirationInSeconds">Tempo de expiração padrão do cache em segundos. O padrão é 60 segundos.</param>
    /// <param name="cacheMemoryType">Tipo de cache utilizado. Padrão é None, que busca diretamente do banco de dados.</param>
    /// <returns>Valor do cache ou do banco de dados, dependendo da configuração do tipo de cache.</returns>
    public async Task<T> GetFromCacheOrDbAsync<T>(string key, Func<Task<T>> factory, bool overwrite = false, double expirationInSeconds = 60, CacheMemoryType cacheMemoryType = CacheMemoryType.None)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new ArgumentException("Key cannot be null or empty.", nameof(key));
        }
        var aspEnvironment = _configuration["ASPNETCORE_ENVIRONMENT"] ?? "Local";
        var appName = _configuration["LOGGING:PRODUCTINFORMATION:PRODUCTNAME"] ?? Assembly.GetEntryAssembly()?.GetName().Name;
        // Keys are prefixed with product name and environment so apps and environments sharing one
        // store do not collide, e.g. "shop-Production-user:5". If both settings and the entry
        // assembly name are missing, the prefix starts with an empty segment.
        key = $"{appName}-{aspEnvironment}-{key}";

        if (cacheMemoryType == CacheMemoryType.Redis)
        {
            // Redis and memory keys are lower-cased, so keys differing only in case share one
            // entry.
            return await RedisGetFromCacheOrDbAsync<T>(key.ToLower(), factory, overwrite, expirationInSeconds);
        }
        else if (cacheMemoryType == CacheMemoryType.Memory)
        {
            return await MemoryGetFromCacheOrDbAsync<T>(key: key.ToLower(), factory: async (entry) =>
            {
                // Configura o tempo de expiração do cache.
                if (expirationInSeconds > 0)
                {
                    // Both limits use the same value, so the sliding window never extends the
                    // entry past the absolute limit. A value of zero or less sets no expiration on
                    // the entry.
                    entry.AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(expirationInSeconds);
                    entry.SlidingExpiration = TimeSpan.FromSeconds(expirationInSeconds);
                }

                // Busca o valor no banco de dados usando a fábrica fornecida.
                return await factory();
            }, overwrite: overwrite, expirationInSeconds: expirationInSeconds);
        }

        // Caso o tipo de cache não seja Redis nem Memory, busca diretamente do banco de dados.
        return await factory();
    }

    /// <summary>
    /// Obtém um valor do cache ou do banco de dados utilizando o cache em memória.
    /// </summary>
    /// <typeparam name="T">Tipo do valor a ser retornado.</typeparam>
    /// <param name="key">Chave do cache.</param>
    /// <param name="factory">Função assíncrona que retorna o valor caso não esteja no cache.</param>
    /// <param name="overwrite">Define se o cache deve ser sobrescrito.</param>
    /// <param name="expirationInSeconds">Tempo de expiração do cache em segundos.</param>
    /// <returns>O valor correspondente ao cache ou obtido da fábrica caso não esteja no cache.</returns>
    private async Task<T> MemoryGetFromCacheOrDbAsync<T>(string key, Func<ICacheEntry, Task<T>> factory, bool overwrite = false, double expirationInSeconds = 60)
    {
        if(string.IsNullOrWhiteSpace(key))
        {
            // Callers always pass a prefixed key, so this guards only direct calls.
            throw new ApplicationException("Define a key");
        }

        // Se sobrescrever o cache, remove o valor existente.
        if (overwrite)
        {
            _memoryCache.Remove(key);
            // The "-expiration" entry is a companion string holding the intended expiry time; it
            // is removed together with the value so the two stay in step.
            _memoryCache.Remove($"{key}-expiration");
        }

        // Tenta obter o valor do cache.
        if (_memoryCache.TryGetValue(key, out T? cacheEntry))
        {
            // A type mismatch on the stored value makes TryGetValue report a miss, so the factory
            // runs again and the entry is replaced.
            return cacheEntry!;
        }

        // Usando o bloco using para garantir a liberação de recursos
        using (var entry = _memoryCache.CreateEntry(key))
        {
            // Busca o valor do banco de dados.
            entry.Value = cacheEntry = await factory(entry);

            // Null results are not cached, so every call for a missing record reaches the factory
            // again.
            if (cacheEntry is not null)
            {
                // Armazena os valores no cache em memória.
                _memoryCache.Set(key, cacheEntry);
                // The companion entry has no expiration set here and records local time in
                // round-trip format, for example 2024-01-01T10:00:60 becomes an ISO string with
                // offset.
                _memoryCache.Set($"{key}-expiration", DateTime.Now.AddSeconds(expirationInSeconds).ToString("o"));

                // Retorna o valor recuperado do banco de dados.
                return cacheEntry;
            }

            // Disposing the created entry commits it to the cache even on this path, with a null
            // value.
            return default!;  // Retorna o valor padrão do tipo T, como null
        }
    }

    /// <summary>
    /// Metodo que ira obter os dados do cache ou do banco de dados, usando Redis. Caso o overwrite seja true, ira sobrescrever o cache.
    /// </summary>
    /// <returns>Dados do cache ou do banco de dados.</returns>
    private async Task<T> RedisGetFromCacheOrDbAsync<T>(string key, Func<Task<T>> factory, bool overwrite = false, double expiration = 60)
    {
        // Without a connection string Redis is bypassed and every call goes to the factory.
        if(string.IsNullOrWhiteSpace(_configuration["Program:RedisConnection"]))
        {
            Console.WriteLine("RedisConnection not filled. Cache can't work.");
            return await factory();
        }
        // Abre a conexão com o Redis e obtém a interface IDatabase para interagir com o cache.
        using var redisConnection = ConnectionMultiplexer.Connect(_configuration["Program:RedisConnection"]!);
        // All entries live in logical database 11.
        var redisCache = redisConnection.GetDatabase(db: 11);

        // Se 'overwrite' for verdadeiro, deleta qualquer valor existente no cache.
        if (overwrite)
        {
            await redisCache.KeyDeleteAsync(key);
        }

        // Busca o valor no cache Redis.
        var value = await redisCache.StringGetAsync(key);
        // A missing key and an empty string are both treated as a miss.
        if (!value.IsNullOrEmpty)
        {
            // Se o valor existir no cache, deserializa e retorna o objeto do cache.
            return JsonConvert.DeserializeObject<T>(value!)!;
        }

        // Se não houver valor no cache, busca o valor no banco de dados usando a fábrica.
        var dbvalue = await factory();

        // Null results are never written, so missing records always reach the factory.
        if (dbvalue is not null)
        {
            Console.WriteLine("Setting Redis cache for " + key);
            // Serializa o valor para armazenamento no cache Redis.
            var json = JsonConvert.SerializeObject(dbvalue);

            // Armazena o valor no cache com o prazo de expiração definido em 'expiration'.
            await redisCache.StringSetAsync(key, json, TimeSpan.FromSeconds(expiration));
        }

        // Retorna o valor do banco de dados.
        return dbvalue!;
    }
}
