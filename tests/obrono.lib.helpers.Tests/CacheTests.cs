/*
 * Exercises the cache services that AddMemoryServices wires from configuration: the read-through
 * cache in memory and in Redis, namespace version bumps, the timestamp-validated cache, the Redis
 * wiring for the distributed cache, data protection and session, and the PostgreSQL fallback when
 * no Redis URI is set. A second class tests PostgresDistributedCache on its own: expiry, the
 * cleanup hosted service's sweep, and the PostgresXmlRepository key table. Each test instance
 * takes a random service or table name so keys and tables from other runs never meet it. A
 * counting factory shows whenever the cache missed.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using obrono.lib.helpers.Services.Interfaces.General.Cache;
using obrono.lib.helpers.Services.Repositories.General.Cache;
using obrono.lib.helpers.Tests.Support;
using StackExchange.Redis;

namespace obrono.lib.helpers.Tests;

/// <summary>
/// J18 (read-through cache), J19 (timestamp-validated cache) and J20 (host wiring), through
/// services.AddMemoryServices(cfg) against the Redis and PostgreSQL that .ci/run starts.
/// </summary>
public class CacheTests
{
    public record Style(string Name);

    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own service name. That name
    /// becomes part of every Redis key (dev:{_service}:…), the session cookie name and the
    /// PostgreSQL table names.
    /// </summary>
    private readonly string _service = "svc" + Guid.NewGuid().ToString("N")[..12];
    private int _loads;

    /// <summary>
    /// Each call yields the next value, v1, v2, …, so a returned value tells how many times the
    /// factory has run so far in this test.
    /// </summary>
    private Task<string?> Load() => Task.FromResult<string?>("v" + Interlocked.Increment(ref _loads));

    internal static ServiceProvider WithMemoryServices(params (string Key, string? Value)[] settings)
    {
        var configuration = Library.Configuration(settings);
        return Library.Services(configuration, wire: services => services.AddMemoryServices(configuration));
    }

    /// <summary>
    /// The product name set here is the _service part of the Redis keys that the tests below read
    /// directly.
    /// </summary>
    private ServiceProvider OnRedis() => WithMemoryServices(("Program:RedisUri", Library.Redis), ("Logging:ProductInformation:ProductName", _service));

    /// <summary>
    /// One connection, opened on first use, is shared by every test that inspects Redis directly.
    /// </summary>
    private static readonly Lazy<ConnectionMultiplexer> RedisConnection = new(() => ConnectionMultiplexer.Connect(Library.Redis));

    private static IDatabase Redis() => RedisConnection.Value.GetDatabase();

    [Fact]
    public async Task Memory_and_distributed_tiers_serve_a_hit_and_run_the_factory_on_a_miss_or_an_overwrite()
    {
        using var provider = OnRedis();
        var cache = provider.GetRequiredService<IMemoryCacheService>();

        // First call misses and runs the factory (v1). The second is a hit that returns v1 without
        // calling it.
        Assert.Equal("v1", await cache.GetFromCacheOrDbAsync("greeting", Load));
        Assert.Equal("v1", await cache.GetFromCacheOrDbAsync("greeting", Load));
        // Overwrite runs the factory even though the entry exists and stores v2.
        Assert.Equal("v2", await cache.GetFromCacheOrDbAsync("greeting", Load, overwrite: true));

        // The counter is shared, so the first distributed miss gives v3 and the repeat is a hit.
        Assert.Equal("v3", await cache.GetFromCacheOrDbAsync("menu", Load, cacheMemoryType: CacheMemoryType.Distributed));
        Assert.Equal("v3", await cache.GetFromCacheOrDbAsync("menu", Load, cacheMemoryType: CacheMemoryType.Distributed));
        // The distributed entry is a Redis hash whose data field holds the value as JSON, hence
        // the quotes around v3.
        Assert.Equal("\"v3\"", (string?)await Redis().HashGetAsync($"dev:{_service}:distributed:v1:dev:menu", "data"));
        Assert.Equal("v4", await cache.GetFromCacheOrDbAsync("menu", Load, overwrite: true, cacheMemoryType: CacheMemoryType.Distributed));
    }

    [Fact]
    public async Task A_namespace_version_bump_makes_every_entry_of_that_namespace_miss()
    {
        using var provider = OnRedis();
        var cache = provider.GetRequiredService<IMemoryCacheService>();
        var distributed = provider.GetRequiredService<IDistributedCacheService>();
        var home = "store:5:home" + _service;

        // Trace: banner misses (v1), the store:6 key misses (v2), and banner hits (v1). The first
        // bump returns 2, after which banner misses again (v3).
        Assert.Equal("v1", await cache.GetFromCacheOrDbAsync("banner", Load, cacheMemoryType: CacheMemoryType.Distributed, namespaceKey: home));
        Assert.Equal("v2", await cache.GetFromCacheOrDbAsync("store:6:home:top", Load, cacheMemoryType: CacheMemoryType.Distributed));
        Assert.Equal("v1", await cache.GetFromCacheOrDbAsync("banner", Load, cacheMemoryType: CacheMemoryType.Distributed, namespaceKey: home));

        Assert.Equal(2, await distributed.IncrementNamespaceVersionAsync(home));
        Assert.Equal("v3", await cache.GetFromCacheOrDbAsync("banner", Load, cacheMemoryType: CacheMemoryType.Distributed, namespaceKey: home));

        // A store-scoped key is versioned under its store and feature without naming a namespace.
        Assert.Equal("v2", await cache.GetFromCacheOrDbAsync("store:6:home:top", Load, cacheMemoryType: CacheMemoryType.Distributed));
        // Bumping store:6:home alone makes store:6:home:top miss and reload as v4.
        await distributed.IncrementNamespaceVersionAsync("store:6:home");
        Assert.Equal("v4", await cache.GetFromCacheOrDbAsync("store:6:home:top", Load, cacheMemoryType: CacheMemoryType.Distributed));
    }

    [Fact]
    public async Task A_versioned_entry_is_served_while_its_timestamp_matches_and_reloaded_when_it_differs()
    {
        using var provider = OnRedis();
        // The versioned cache service is resolved from a scope, not from the root provider.
        using var scope = provider.CreateScope();
        var versioned = scope.ServiceProvider.GetRequiredService<IVersionedCacheService>();
        // Stamp is captured by Get's timestamp callback, so changing it between calls changes what
        // the cache compares against.
        DateTime? stamp = new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc);
        var loads = 0;
        Task<Style> Get() => versioned.GetAsync("style" + _service, 42, "main",
            _ => Task.FromResult(stamp), key => Task.FromResult(new Style($"{key.storeId}/{key.id}#{++loads}")));
        var redisKey = $"dev:{_service}:distributed:style{_service}:42:main";

        Assert.Equal("42/main#1", (await Get()).Name);
        // Polls up to 50 × 100 ms for the entry to land in Redis before the second call, which
        // must then be served without a load.
        for (var i = 0; i < 50 && !await Redis().KeyExistsAsync(redisKey); i++)
            await Task.Delay(100);
        Assert.Equal("42/main#1", (await Get()).Name);

        stamp = stamp.Value.AddSeconds(1);
        // A stamp one second later no longer matches the cached one, so the loader runs again
        // (#2).
        Assert.Equal("42/main#2", (await Get()).Name);

        // With no stamp the result is null and the loader is not called, so loads stays at 2.
        stamp = null;
        Assert.Null(await Get());
        Assert.Equal(2, loads);
    }

    [Fact]
    public async Task Wires_redis_for_the_distributed_cache_and_the_data_protection_keys_with_the_session_and_memory_caches()
    {
        using var provider = OnRedis();

        // The distributed cache is the ResilientDistributedCache wrapper.
        var distributed = Assert.IsType<ResilientDistributedCache>(provider.GetRequiredService<IDistributedCache>());
        // A caller that gives up gets its cancellation, and the cache stays in use for the next one.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => distributed.GetAsync("k", new CancellationToken(canceled: true)));
        // Right after the cancelled call, a set and get on the same instance must still work.
        await distributed.SetStringAsync("k", "kept");
        Assert.Equal("kept", await distributed.GetStringAsync("k"));
        Assert.IsType<CacheService>(provider.GetRequiredService<IMemoryCacheService>());
        var protector = provider.GetDataProtector("tests");
        Assert.Equal("secret", protector.Unprotect(protector.Protect("secret")));
        // Protecting a value has to write the key ring to Redis under
        // dev:{_service}:DataProtection-Keys.
        Assert.True(await Redis().KeyExistsAsync($"dev:{_service}:DataProtection-Keys"));

        var session = provider.GetRequiredService<IOptions<SessionOptions>>().Value;
        // Session cookie is named dev-{_service}.Session, idles out after 60 minutes and is
        // HttpOnly.
        Assert.Equal(($"dev-{_service}.Session", TimeSpan.FromMinutes(60), true), (session.Cookie.Name, session.IdleTimeout, session.Cookie.HttpOnly));
    }

    [Fact]
    public async Task Without_a_redis_uri_the_cache_and_the_data_protection_keys_go_to_postgresql()
    {
        // No Redis URI is given, only PostgreSQL settings, with table names unique to this test.
        using var provider = WithMemoryServices(("Program:PostgresqlCacheConnection", Library.Postgres),
            ("Program:PostgresqlCache:TableName", "cache_" + _service), ("Program:PostgresqlCache:DataProtectionTable", "keys_" + _service));

        var cache = provider.GetRequiredService<IDistributedCache>();
        await cache.SetStringAsync("k", "value");
        Assert.Equal("value", await cache.GetStringAsync("k"));
        var protector = provider.GetDataProtector("tests");
        Assert.Equal("secret", protector.Unprotect(protector.Protect("secret")));
        // The fallback also registers the hosted service that sweeps expired cache rows.
        Assert.Contains(provider.GetServices<IHostedService>(), s => s is PostgresDistributedCacheCleanupService);

        // One row for the cached "k" and one for the data protection key written above.
        Assert.Equal(1L, await Library.PostgresScalar($"SELECT count(*) FROM \"cache_{_service}\""));
        Assert.Equal(1L, await Library.PostgresScalar($"SELECT count(*) FROM \"keys_{_service}\""));
    }
}

/// <summary>J21: the PostgreSQL IDistributedCache, its expiry cleanup and the data protection key table.</summary>
public class PostgresDistributedCacheTests
{
    /// <summary>
    /// A new table per test instance, so row counts see only this test's entries.
    /// </summary>
    private readonly string _table = "cache_" + Guid.NewGuid().ToString("N");

    private async Task<long> Rows() => (long)(await Library.PostgresScalar($"SELECT count(*) FROM \"{_table}\""))!;

    [Fact]
    public async Task Keeps_values_with_absolute_and_sliding_expiry_and_removes_them()
    {
        // Built directly, without dependency injection, from just a connection string and table
        // name.
        using var cache = new PostgresDistributedCache(new PostgresDistributedCacheOptions { ConnectionString = Library.Postgres, TableName = _table });

        await cache.SetAsync("short", [1], new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(1) });
        await cache.SetAsync("sliding", [2], new DistributedCacheEntryOptions { SlidingExpiration = TimeSpan.FromMinutes(5) });
        cache.Set("plain", [3], new DistributedCacheEntryOptions());
        Assert.Equal([1], await cache.GetAsync("short"));
        Assert.Equal([3], cache.Get("plain"));
        // Refresh pushes the sliding entry's expiry forward, so it outlives the wait below.
        await cache.RefreshAsync("sliding");

        await Task.Delay(1500);
        // After 1.5 s the 1-second entry reads as null.
        Assert.Null(await cache.GetAsync("short"));
        Assert.Equal([2], await cache.GetAsync("sliding"));
        Assert.True(await cache.HasExpirationIndexAsync());
        // The expired row stays in the table until a sweep, which removes exactly that one row.
        Assert.Equal(1, await cache.DeleteExpiredBatchAsync());

        await cache.RemoveAsync("sliding");
        Assert.Null(await cache.GetAsync("sliding"));
        // Only "plain", which has no expiry, is left.
        Assert.Equal(1, await Rows());
    }

    [Fact]
    public async Task The_cleanup_service_sweeps_expired_rows_and_keeps_live_ones()
    {
        // Sweep interval of 1 second, so sweeps after the first follow quickly.
        using var provider = CacheTests.WithMemoryServices(("Program:PostgresqlCacheConnection", Library.Postgres),
            ("Program:PostgresqlCache:TableName", _table), ("Program:PostgresqlCache:ExpiredItemsDeletionIntervalSeconds", "1"));
        var cache = provider.GetRequiredService<IDistributedCache>();
        // Three entries that expire after 300 ms and one that lives an hour, giving 4 rows before
        // the sweep.
        for (var i = 0; i < 3; i++)
            await cache.SetAsync("gone" + i, [1], new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = TimeSpan.FromMilliseconds(300) });
        await cache.SetAsync("kept", [2], new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = TimeSpan.FromHours(1) });
        Assert.Equal(4, await Rows());

        var cleanup = provider.GetServices<IHostedService>().OfType<PostgresDistributedCacheCleanupService>().Single();
        await cleanup.StartAsync(CancellationToken.None);
        // The first sweep waits 30 to 90 seconds, so that instances started together spread out.
        for (var i = 0; i < 120 && await Rows() > 1; i++)
            await Task.Delay(1000);
        await cleanup.StopAsync(CancellationToken.None);

        // Only "kept" survives the sweep, and it can still be read.
        Assert.Equal(1, await Rows());
        Assert.Equal([2], await cache.GetAsync("kept"));
    }

    [Fact]
    public void The_data_protection_key_table_keeps_stored_elements()
    {
        var table = "keys_" + Guid.NewGuid().ToString("N");
        // One repository instance writes the element.
        new PostgresXmlRepository(Library.Postgres, "public", table).StoreElement(new System.Xml.Linq.XElement("key", "one"), "first");

        // A second, fresh instance reads it back, so the element comes from the table rather than
        // from the writer's memory, and no error is recorded.
        var read = new PostgresXmlRepository(Library.Postgres, "public", table);
        Assert.Equal("<key>one</key>", Assert.Single(read.GetAllElements()).ToString());
        Assert.Null(read.LastError);
    }
}
