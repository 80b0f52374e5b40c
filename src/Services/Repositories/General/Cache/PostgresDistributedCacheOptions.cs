/*
 * Holds settings for the Postgres distributed cache, with defaults: table public.Cache, 20-minute
 * sliding expiration, 5-second commands, and cleanup every 5 minutes in batches of 1000.
 */
using System;

namespace obrono.lib.helpers.Services.Repositories.General.Cache
{
    public sealed class PostgresDistributedCacheOptions
    {
        public string? ConnectionString { get; set; }
        public string SchemaName { get; set; } = "public";
        public string TableName { get; set; } = "Cache";
        public TimeSpan DefaultSlidingExpiration { get; set; } = TimeSpan.FromMinutes(20);
        public TimeSpan SlidingRefreshThreshold { get; set; } = TimeSpan.FromMinutes(1);
        public int CommandTimeoutSeconds { get; set; } = 5;
        /// <summary>
        /// Null, zero or a negative value makes the cleanup service return at once without running.
        /// </summary>
        public TimeSpan? ExpiredItemsDeletionInterval { get; set; } = TimeSpan.FromMinutes(5);
        public int ExpiredItemsDeletionBatchSize { get; set; } = 1000;
        public bool CreateTableIfNotExists { get; set; } = true;
    }
}
