/*
 * Registers the caching, session and data-protection services from configuration.
 * AddMemoryServices picks a distributed cache backend, PostgreSQL or Redis. It builds a client
 * name from the normalized environment and product name, and that name scopes data-protection
 * keys, cache keys and the session cookie. MakeDistributedCacheResilient then replaces the last
 * IDistributedCache registration with a wrapper that has an operation timeout, so it must run
 * after both backend branches. The method ends by adding the in-process memory cache and the cache
 * service abstractions built on both caches.
 */
using System;
using obrono.lib.helpers.Services.Interfaces.General.Cache;
using obrono.lib.helpers.Services.Repositories.General.Cache;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;

namespace Microsoft.Extensions.DependencyInjection;

public static class MemoryExtensions
{
    /// <summary>
    /// Maps a raw environment name to prod, dev or local, and any other value, including null, to
    /// dev. The switch compares case-sensitively, which is why the caller lower-cases first:
    /// "production" gives "prod", and "staging" gives "dev".
    /// </summary>
    private static string NormalizeEnvironment(string environment)
    {
        if (!string.IsNullOrWhiteSpace(environment))
        {
            environment = environment switch
            {
                "prod" or "production" => "prod",
                "dev" or "development" => "dev",
                "local" => "local",
                _ => "dev"
            };
        }

        return environment?.ToLower() ?? "dev";
    }

    private static void MakeDistributedCacheResilient(IServiceCollection services, IConfiguration? configuration = null)
    {
        // Takes the last IDistributedCache descriptor because that is the one the container
        // resolves; with none registered, the method does nothing.
        var original = services.LastOrDefault(d => d.ServiceType == typeof(IDistributedCache));
        if (original == null)
        {
            return;
        }

        services.Remove(original);
        services.Add(new ServiceDescriptor(
            typeof(IDistributedCache),
            sp =>
            {
                // Rebuilds the original cache from whichever form the removed descriptor used: a
                // ready instance, a factory, or a type created through ActivatorUtilities.
                var inner = original.ImplementationInstance as IDistributedCache
                            ?? original.ImplementationFactory?.Invoke(sp) as IDistributedCache
                            ?? (IDistributedCache)ActivatorUtilities.CreateInstance(sp, original.ImplementationType!);

                var logger = sp.GetService<ILoggerFactory>()?.CreateLogger(typeof(ResilientDistributedCache).FullName!);
                // A missing, non-numeric, zero or negative Program:CacheOperationTimeoutMs falls
                // back to 2000 ms; for example, "500" gives a 500 ms limit per operation.
                var timeoutMs = int.TryParse(configuration?["Program:CacheOperationTimeoutMs"], out var parsedTimeoutMs)
                                && parsedTimeoutMs > 0
                    ? parsedTimeoutMs
                    : 2000;

                return new ResilientDistributedCache(
                    inner,
                    logger,
                    operationTimeout: TimeSpan.FromMilliseconds(timeoutMs));
            },
            ServiceLifetime.Singleton));
    }

    public static IServiceCollection AddMemoryServices(this IServiceCollection services, IConfiguration configuration)
    {
        var serviceName = configuration["Logging:ProductInformation:ProductName"] ?? "undefined";
        // PROGRAM:ENVIRONMENT wins over ASPNETCORE_ENVIRONMENT, and the value is lower-cased so
        // the case-sensitive switch in NormalizeEnvironment can match it.
        var envValue = (configuration["PROGRAM:ENVIRONMENT"] ?? configuration["ASPNETCORE_ENVIRONMENT"])?.ToLower();
        var shortEnvironment = NormalizeEnvironment(envValue);

        var cacheProvider = (configuration["Program:CacheProvider"] ?? "Redis").Trim();
        // With environment "Production" and product "Orders", the client name is "prod:Orders".
        var clientName = shortEnvironment + ":" + serviceName;

        var postgresConnectionString =
            configuration["Program:PostgresqlCache:ConnectionString"]
            ?? configuration["Program:PostgresqlCacheConnection"]
            ?? configuration["Program:Postgresql:ConnectionString"];

        var redisHost = configuration["Program:RedisUri"];
        // Redis is the default, but when no RedisUri is set and a PostgreSQL connection string is,
        // the provider switches to Postgres. Any provider value other than Postgres takes the
        // Redis branch.
        if (string.Equals(cacheProvider, "Redis", StringComparison.OrdinalIgnoreCase) &&
            string.IsNullOrWhiteSpace(redisHost) &&
            !string.IsNullOrWhiteSpace(postgresConnectionString))
        {
            cacheProvider = "Postgres";
        }

        // The application name isolates data-protection keys per client name, so apps with
        // different client names cannot unprotect each other's session cookies.
        var dataProtectionBuilder = services
            .AddDataProtection()
            .SetApplicationName(clientName + ".Session");

        if (string.Equals(cacheProvider, "Postgres", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(postgresConnectionString))
            {
                throw new InvalidOperationException("PostgreSQL cache provider selected but no PostgreSQL connection string was configured.");
            }

            var schemaName = configuration["Program:PostgresqlCache:Schema"] ?? "public";

            var postgresOptions = new PostgresDistributedCacheOptions
            {
                ConnectionString = postgresConnectionString,
                SchemaName = schemaName,
                TableName = configuration["Program:PostgresqlCache:TableName"] ?? "Cache"
            };

            // Only positive whole numbers override the option; a missing or invalid value leaves
            // its default.
            if (int.TryParse(configuration["Program:PostgresqlCache:DefaultSlidingExpirationSeconds"], out var slidingExpirationSeconds) && slidingExpirationSeconds > 0)
            {
                postgresOptions.DefaultSlidingExpiration = TimeSpan.FromSeconds(slidingExpirationSeconds);
            }

            if (int.TryParse(configuration["Program:PostgresqlCache:CommandTimeoutSeconds"], out var commandTimeoutSeconds) && commandTimeoutSeconds > 0)
            {
                postgresOptions.CommandTimeoutSeconds = commandTimeoutSeconds;
            }

            // Here a zero or negative value is applied and sets the interval to null, while a
            // missing or non-numeric value keeps the default.
            if (int.TryParse(configuration["Program:PostgresqlCache:ExpiredItemsDeletionIntervalSeconds"], out var cleanupIntervalSeconds))
            {
                postgresOptions.ExpiredItemsDeletionInterval = cleanupIntervalSeconds > 0
                    ? TimeSpan.FromSeconds(cleanupIntervalSeconds)
                    : null;
            }

            services.AddSingleton(new PostgresDistributedCache(postgresOptions));
            // Forwards IDistributedCache to the concrete singleton, so both service types resolve
            // to the same instance.
            services.AddSingleton<IDistributedCache>(sp => sp.GetRequiredService<PostgresDistributedCache>());
            services.AddHostedService<PostgresDistributedCacheCleanupService>();

            var keySchema = configuration["Program:PostgresqlCache:DataProtectionSchema"] ?? schemaName;
            var keyTable = configuration["Program:PostgresqlCache:DataProtectionTable"] ?? "DataProtectionKeys";

            // Keys go to their own table, DataProtectionKeys in the cache schema by default, and
            // KeyManagementOptions takes this repository from the container.
            services.AddSingleton<Microsoft.AspNetCore.DataProtection.Repositories.IXmlRepository>(_ =>
                new PostgresXmlRepository(postgresConnectionString, keySchema, keyTable));

            services.AddOptions<Microsoft.AspNetCore.DataProtection.KeyManagement.KeyManagementOptions>()
                .Configure<Microsoft.AspNetCore.DataProtection.Repositories.IXmlRepository>((options, repository) =>
                {
                    options.XmlRepository = repository;
                });
        }
        else
        {
            // With both timeout settings missing, ConnectTimeout is min(8000, 3000) = 3000 ms and
            // SyncTimeout is 8000 ms; Convert.ToInt32 throws FormatException on a non-numeric
            // value. With AbortOnConnectFail false, the multiplexer keeps retrying in the
            // background instead of failing when Redis is down.
            var redisOptions = new ConfigurationOptions
            {
                KeepAlive = 120,
                ConnectTimeout = Math.Min(
                    Convert.ToInt32(configuration["Program:RedisTimeout"] ?? "8000"),
                    Convert.ToInt32(configuration["Program:RedisConnectTimeout"] ?? "3000")
                ),
                SyncTimeout = Convert.ToInt32(configuration["Program:RedisTimeout"] ?? "8000"),
                AsyncTimeout = 2000,
                AbortOnConnectFail = false,
                ConnectRetry = 1,
                ClientName = clientName
            };
            redisOptions.EndPoints.Add(redisHost);
            redisOptions.Password = configuration["Program:RedisPassword"];

            // Lazy defers the data-protection connection until the key ring first needs Redis,
            // then reuses it. This multiplexer is separate from the IConnectionMultiplexer
            // singleton registered below.
            var dataProtectionRedis = new Lazy<IConnectionMultiplexer>(() => ConnectionMultiplexer.Connect(redisOptions));

            dataProtectionBuilder.PersistKeysToStackExchangeRedis(
                () => dataProtectionRedis.Value.GetDatabase(),
                clientName + ":DataProtection-Keys");

            services.AddStackExchangeRedisCache(options =>
            {
                // Prefixes every cache key, for example "prod:Orders:distributed:".
                options.InstanceName = shortEnvironment + ":" + serviceName + ":distributed:";
                options.ConfigurationOptions = redisOptions;
            });
            services.AddSingleton<IConnectionMultiplexer>(_ => ConnectionMultiplexer.Connect(redisOptions));
        }

        MakeDistributedCacheResilient(services, configuration);
        
        services.AddSession(options =>
        {
            options.Cookie.SecurePolicy = CookieSecurePolicy.Always;
            // "prod:Orders.Session" becomes the cookie name "prod-Orders.Session". SecurePolicy
            // Always sends the cookie only over HTTPS.
            options.Cookie.Name = (clientName + ".Session").Replace(":", "-");
            options.Cookie.HttpOnly = true;
            // Defaults to 60 minutes; a non-numeric value throws FormatException when the options
            // are built.
            options.IdleTimeout = TimeSpan.FromMinutes(Convert.ToInt32(configuration["Program:UserSessionTimeInMinutes"] ?? "60"));
            options.Cookie.IsEssential = true;
        });
        
        // Because SizeLimit is set, each entry added to this cache must declare a Size, or
        // MemoryCache throws.
        services.AddMemoryCache(o =>
        {
            o.SizeLimit = 300 * 1024 * 1024; // ~300 MB logical size
            o.CompactionPercentage = 0.20; // trim 20% on pressure
        });

        services.AddSingleton<ILocalCacheService, LocalMemoryCacheService>();
        services.AddSingleton<IDistributedCacheService, DistributedCacheService>();
        services.AddSingleton<IMemoryCacheService, CacheService>();
        // The versioned cache service is scoped per request, while the other three are singletons.
        services.AddScoped<IVersionedCacheService, VersionedCacheService>();
        return services;
    }
}
