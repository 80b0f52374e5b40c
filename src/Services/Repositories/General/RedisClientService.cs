/*
 * Stores and reads Redis strings through one ConnectionMultiplexer. The multiplexer is created on
 * first use from Program:RedisConnection and then shared by every call on this instance. Typed
 * methods serialize values to JSON with Newtonsoft and the settings below. The dbID argument
 * selects the logical database for each call.
 */
using obrono.lib.helpers.Services.Interfaces.General;
using obrono.lib.helpers.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using StackExchange.Redis;

namespace obrono.lib.helpers.Services.Repositories.General;

public class RedisClientService : IRedisClientService, IDisposable
{
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Lazy in its default thread-safe mode runs Connect only once, even when the first calls
    /// arrive at the same time.
    /// </summary>
    private readonly Lazy<ConnectionMultiplexer> _lazyConnection;
    private bool _disposed = false;
    /// <summary>
    /// Null properties are omitted, dates are written as ISO UTC, and date-like strings are not
    /// converted to dates when read.
    /// </summary>
    private readonly JsonSerializerSettings _jsonSettings = new JsonSerializerSettings
    {
        NullValueHandling = NullValueHandling.Ignore,
        DateFormatHandling = DateFormatHandling.IsoDateFormat,
        DateParseHandling = DateParseHandling.None,
        DateTimeZoneHandling = DateTimeZoneHandling.Utc,
        Formatting = Formatting.None,
        Converters = { new FixIConvertibleConverter() }
    };


    public RedisClientService(IConfiguration configuration)
    {
        _configuration = configuration;
        _lazyConnection = new Lazy<ConnectionMultiplexer>(() => ConnectionMultiplexer.Connect(_configuration["Program:RedisConnection"]));
    }

    private ConnectionMultiplexer Connection => _lazyConnection.Value;

    public async Task<string?> GetAsync(string key, int dbID = 0)
    {
        // A missing key gives null.
        return await Connection.GetDatabase(dbID).StringGetAsync(key).ConfigureAwait(false);
    }

    public async Task<T?> GetAsync<T>(string key, int dbID = 0)
    {
        var value = await Connection.GetDatabase(dbID).StringGetAsync(key).ConfigureAwait(false);
        // A missing or empty value gives default(T) without calling the deserializer.
        return value.IsNullOrEmpty ? default : JsonConvert.DeserializeObject<T>(value!, _jsonSettings);
    }

    public async Task<bool> AddAsync(string key, string value, DateTimeOffset? expiresAt = null, int dbID = 0)
    {
        var db = Connection.GetDatabase(dbID);
        // The absolute expiry is turned into a time-to-live measured from now, so a time ten
        // minutes ahead gives roughly a ten-minute TTL.
        return expiresAt.HasValue
            ? await db.StringSetAsync(key, value, expiresAt.Value.Subtract(DateTimeOffset.UtcNow)).ConfigureAwait(false)
            : await db.StringSetAsync(key, value).ConfigureAwait(false);
    }

    public async Task<bool> AddAsync<T>(string key, T obj, DateTimeOffset? expiresAt = null, int dbID = 0)
    {
        var serializedValue = JsonConvert.SerializeObject(obj, _jsonSettings);
        return await AddAsync(key, serializedValue, expiresAt, dbID).ConfigureAwait(false);
    }

    public async Task<bool> UpdateAsync(string key, string value, int dbID = 0)
    {
        // The value is written with no expiry, and a plain SET also removes any TTL the key had
        // before.
        return await AddAsync(key, value, null, dbID).ConfigureAwait(false);
    }

    public async Task<bool> UpdateAsync<T>(string key, T obj, DateTimeOffset? expiresAt = null, int dbID = 0)
    {
        // Both branches call AddAsync in the same way, so a missing key is created rather than
        // reported.
        if (await ExistsAsync(key, dbID).ConfigureAwait(false))
        {
            return await this.AddAsync<T>(key, obj, expiresAt, dbID).ConfigureAwait(false);
        }
        else
        {
            return await this.AddAsync<T>(key, obj, expiresAt, dbID).ConfigureAwait(false);
        }
    }

    public async Task<bool> RemoveAsync(string key, int dbID = 0)
    {
        return await Connection.GetDatabase(dbID).KeyDeleteAsync(key).ConfigureAwait(false);
    }

    public async Task<bool> ExistsAsync(string key, int dbID = 0)
    {
        return await Connection.GetDatabase(dbID).KeyExistsAsync(key).ConfigureAwait(false);
    }

    public async Task<List<string>> SearchByKeyAsync(string value)
    {
        return await Task.Run(() =>
        {
            // The first comma-separated entry of the connection string is used as the server
            // endpoint to enumerate keys on.
            var connectionString = this._configuration["Program:RedisConnection"]!.Split(',')[0];
            // The pattern matches any key that contains the value, for example "user" matches
            // "user:1" and "olduser". The synchronous enumeration runs inside Task.Run.
            var redisKeys = Connection.GetServer(connectionString).Keys(pattern: "*" + value + "*");
            List<string> list = new List<string>();
            foreach (var key in redisKeys)
            {
                list.Add(key);
            }

            return list;
        });
    }

    public void Dispose()
    {

        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            // The connection is closed only when it was actually created and Dispose is called
            // directly, not from the finalizer; _disposed makes later calls do nothing.
            if (disposing && _lazyConnection.IsValueCreated)
            {
                _lazyConnection.Value.Close();
            }

            _disposed = true;
        }
    }

    ~RedisClientService()
    {
        Dispose(false);
    }
}
