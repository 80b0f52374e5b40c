/*
 * Stores cache entries as rows in a PostgreSQL table and implements IDistributedCache over them,
 * with sync and async forms of each operation. Every public operation first calls EnsureSchema or
 * EnsureSchemaAsync, which creates or alters the table once per instance, then opens a pooled
 * connection and runs one of the SQL strings built in the constructor. Reads skip expired rows and
 * push a sliding entry's expiration forward in the same statement. Expired rows that nobody reads
 * stay until DeleteExpiredBatchAsync removes them, and TryRunExclusiveAsync lets only one holder
 * of a shared advisory lock run such a sweep at a time.
 */
using Microsoft.Extensions.Caching.Distributed;
using Npgsql;
using NpgsqlTypes;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace obrono.lib.helpers.Services.Repositories.General.Cache;

/// <summary>
/// IDistributedCache implementation backed by PostgreSQL (UNLOGGED table).
/// </summary>
public sealed class PostgresDistributedCache : IDistributedCache, IDisposable
{
    /// <summary>
    /// Owns the connection pool for this instance; every command opens and disposes its own
    /// connection from it.
    /// </summary>
    private readonly Npgsql.NpgsqlDataSource _dataSource;
    private readonly PostgresDistributedCacheOptions _options;
    /// <summary>
    /// Shared by the sync and async schema paths, so only one caller runs the schema DDL at a time.
    /// </summary>
    private readonly SemaphoreSlim _schemaLock = new(1, 1);
    /// <summary>
    /// Volatile so the unlocked fast-path check in EnsureSchema sees the value set by another
    /// thread without taking the semaphore.
    /// </summary>
    private volatile bool _schemaReady;

    // Pre-built SQL statements.
    private readonly string _qualifiedTable;
    /// <summary>
    /// Built once from the quoted table name; only identifiers are concatenated into these strings,
    /// while keys, values and times travel as parameters.
    /// </summary>
    private readonly string _getSql;
    private readonly string _refreshSql;
    private readonly string _setSql;
    private readonly string _removeSql;
    private readonly string _deleteExpiredSql;

    public PostgresDistributedCache(PostgresDistributedCacheOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (string.IsNullOrWhiteSpace(options.ConnectionString))
            throw new InvalidOperationException("PostgreSQL cache connection string is missing.");

        _options = options;
        // The ALTER statements in the schema command also run when table creation is disabled, so
        // the table must then already exist.
        _dataSource = Npgsql.NpgsqlDataSource.Create(options.ConnectionString);

        _qualifiedTable = QuoteIdentifier(options.SchemaName) + '.' + QuoteIdentifier(options.TableName);

        // A sliding entry is only touched when the new expiration moves past the threshold.
        var slidingTouchDue = "t.sliding_seconds IS NOT NULL AND t.expiration IS NOT NULL AND t.expiration > now() AND "
            + "LEAST(now() + make_interval(secs => t.sliding_seconds), t.absolute_expiration) > "
            + "t.expiration + make_interval(secs => @threshold_seconds)";
        // LEAST ignores a NULL absolute_expiration, so an entry without an absolute cap is
        // extended to now plus its sliding period.
        var touchExpiration = "LEAST(now() + make_interval(secs => t.sliding_seconds), t.absolute_expiration)";

        // Example with sliding 600 s and threshold 60 s: if expiration is now+500 s, the new value
        // now+600 s exceeds now+560 s and the row is updated. If expiration is now+550 s, it does
        // not exceed now+610 s and no write happens.
        _getSql = $@"
WITH hit AS (
    SELECT t.key, t.value FROM {_qualifiedTable} t
    WHERE t.key = @key AND (t.expiration IS NULL OR t.expiration > now())
), touch AS (
    UPDATE {_qualifiedTable} t SET expiration = {touchExpiration}
    FROM hit WHERE t.key = hit.key AND {slidingTouchDue}
)
SELECT value FROM hit";

        // Updates nothing for a missing key, an already expired row, or a row without a sliding
        // period.
        _refreshSql = $"UPDATE {_qualifiedTable} t SET expiration = {touchExpiration} WHERE t.key = @key AND {slidingTouchDue}";

        // An upsert, so Set on an existing key replaces the value and all expiration columns.
        _setSql = @"
INSERT INTO " + _qualifiedTable + @" (key, value, expiration, sliding_seconds, absolute_expiration)
VALUES (@key, @value, @expiration, @sliding_seconds, @absolute_expiration)
ON CONFLICT (key) DO UPDATE SET
    value = EXCLUDED.value,
    expiration = EXCLUDED.expiration,
    sliding_seconds = EXCLUDED.sliding_seconds,
    absolute_expiration = EXCLUDED.absolute_expiration";

        _removeSql = "DELETE FROM " + _qualifiedTable + " WHERE key = @key";

        // Rows with a NULL expiration never match, so entries without any expiration are never
        // swept.
        _deleteExpiredSql = $@"
DELETE FROM {_qualifiedTable} WHERE key IN (
    SELECT key FROM {_qualifiedTable} WHERE expiration < now() LIMIT @batch_size
)";
    }

    /// <summary>
    /// Effective finalized configuration (options diagnostics).
    /// </summary>
    internal PostgresDistributedCacheOptions Options => _options;

    // ------------------------------------------------------------------
    // IDistributedCache
    // ------------------------------------------------------------------

    public byte[]? Get(string key)
    {
        // Null and empty keys both raise ArgumentNullException before any database work.
        ValidateKey(key);
        EnsureSchema();
        using var connection = _dataSource.OpenConnection();
        using var cmd = CreateGetCommand(connection, key);
        // The CTE returns no row for a missing or expired key, so ExecuteScalar yields null and
        // the method returns null.
        return cmd.ExecuteScalar() as byte[];
    }

    public async Task<byte[]?> GetAsync(string key, CancellationToken token = default)
    {
        ValidateKey(key);
        await EnsureSchemaAsync(token).ConfigureAwait(false);
        await using var connection = await _dataSource.OpenConnectionAsync(token).ConfigureAwait(false);
        await using var cmd = CreateGetCommand(connection, key);
        return await cmd.ExecuteScalarAsync(token).ConfigureAwait(false) as byte[];
    }

    public void Set(string key, byte[] value, DistributedCacheEntryOptions options)
    {
        ValidateKey(key);
        ArgumentNullException.ThrowIfNull(value);
        EnsureSchema();
        using var connection = _dataSource.OpenConnection();
        // Null entry options are accepted here; ResolveExpiration then applies the default sliding
        // period.
        using var cmd = CreateSetCommand(connection, key, value, options);
        cmd.ExecuteNonQuery();
    }

    public async Task SetAsync(string key, byte[] value, DistributedCacheEntryOptions options, CancellationToken token = default)
    {
        ValidateKey(key);
        ArgumentNullException.ThrowIfNull(value);
        await EnsureSchemaAsync(token).ConfigureAwait(false);
        await using var connection = await _dataSource.OpenConnectionAsync(token).ConfigureAwait(false);
        await using var cmd = CreateSetCommand(connection, key, value, options);
        await cmd.ExecuteNonQueryAsync(token).ConfigureAwait(false);
    }

    public void Refresh(string key)
    {
        ValidateKey(key);
        EnsureSchema();
        using var connection = _dataSource.OpenConnection();
        using var cmd = CreateKeyCommand(connection, _refreshSql, key, withThreshold: true);
        cmd.ExecuteNonQuery();
    }

    public async Task RefreshAsync(string key, CancellationToken token = default)
    {
        ValidateKey(key);
        await EnsureSchemaAsync(token).ConfigureAwait(false);
        await using var connection = await _dataSource.OpenConnectionAsync(token).ConfigureAwait(false);
        await using var cmd = CreateKeyCommand(connection, _refreshSql, key, withThreshold: true);
        await cmd.ExecuteNonQueryAsync(token).ConfigureAwait(false);
    }

    public void Remove(string key)
    {
        ValidateKey(key);
        EnsureSchema();
        using var connection = _dataSource.OpenConnection();
        using var cmd = CreateKeyCommand(connection, _removeSql, key, withThreshold: false);
        cmd.ExecuteNonQuery();
    }

    public async Task RemoveAsync(string key, CancellationToken token = default)
    {
        ValidateKey(key);
        await EnsureSchemaAsync(token).ConfigureAwait(false);
        await using var connection = await _dataSource.OpenConnectionAsync(token).ConfigureAwait(false);
        await using var cmd = CreateKeyCommand(connection, _removeSql, key, withThreshold: false);
        await cmd.ExecuteNonQueryAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes a batch of expired items. It is the garbage collector (GC) of the UNLOGGED table
    /// (sweeps expired records that have not been visited by any Get/Refresh).
    /// </summary>
    public async Task<int> DeleteExpiredBatchAsync(CancellationToken token = default)
    {
        await EnsureSchemaAsync(token).ConfigureAwait(false);
        await using var connection = await _dataSource.OpenConnectionAsync(token).ConfigureAwait(false);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = _deleteExpiredSql;
        // Sweeps get at least 30 seconds even when the per-command timeout is set lower.
        cmd.CommandTimeout = Math.Max(_options.CommandTimeoutSeconds, 30);
        cmd.Parameters.AddWithValue("batch_size", _options.ExpiredItemsDeletionBatchSize);
        // Returns how many rows were deleted, at most the configured batch size; callers can
        // repeat while it returns a full batch.
        return await cmd.ExecuteNonQueryAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// Executes an action under session-level exclusion (advisory lock). If another instance
    /// holds the lock, no action is performed and false is returned.
    /// </summary>
    public async Task<bool> TryRunExclusiveAsync(Func<CancellationToken, Task> action, CancellationToken token = default)
    {
        await EnsureSchemaAsync(token).ConfigureAwait(false);
        await using var connection = await _dataSource.OpenConnectionAsync(token).ConfigureAwait(false);
        // The same qualified table name always gives the same lock id, so all instances using one
        // table share one lock.
        var lockId = StableHash(_qualifiedTable);

        // Session-level advisory locks belong to the connection, so this connection stays open
        // through the action and is also used for the unlock.
        await using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = "SELECT pg_try_advisory_lock(@id)";
            cmd.Parameters.AddWithValue("id", lockId);
            // The `is true` pattern treats a null or non-boolean result as not acquired.
            var acquired = await cmd.ExecuteScalarAsync(token).ConfigureAwait(false) is true;
            if (!acquired)
            {
                return false;
            }
        }

        try
        {
            // Exceptions from the action still reach the caller, after the finally block has tried
            // the unlock.
            await action(token).ConfigureAwait(false);
        }
        finally
        {
            try
            {
                await using var cmd = connection.CreateCommand();
                cmd.CommandText = "SELECT pg_advisory_unlock(@id)";
                cmd.Parameters.AddWithValue("id", lockId);
                // CancellationToken.None lets the unlock run even when the caller's token has
                // already cancelled the action.
                _ = await cmd.ExecuteScalarAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
                // The connection is closed by the pool; the lock is cleared with the session.
            }
        }
        return true;
    }

    /// <summary>
    /// Diagnostics: checks that the UNLOGGED table includes the expiration index required for cleanup.
    /// </summary>
    public async Task<bool> HasExpirationIndexAsync(CancellationToken token = default)
    {
        await EnsureSchemaAsync(token).ConfigureAwait(false);
        await using var connection = await _dataSource.OpenConnectionAsync(token).ConfigureAwait(false);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = @"
SELECT EXISTS (
    SELECT 1 FROM pg_index i
    JOIN pg_attribute a ON a.attrelid = i.indrelid AND a.attnum = i.indkey[0]
    WHERE i.indrelid = to_regclass(@table) AND a.attname = 'expiration' AND i.indisvalid
)";
        // to_regclass receives the quoted schema-qualified name, so it resolves the same table the
        // other statements use.
        cmd.Parameters.AddWithValue("table", _qualifiedTable);
        // EXISTS always yields one boolean row, which is why the result is cast directly.
        return (bool)(await cmd.ExecuteScalarAsync(token).ConfigureAwait(false))!;
    }

    // ------------------------------------------------------------------
    // Commands
    // ------------------------------------------------------------------

    private NpgsqlCommand CreateGetCommand(Npgsql.NpgsqlConnection connection, string key)
        => CreateKeyCommand(connection, _getSql, key, withThreshold: true);

    private NpgsqlCommand CreateKeyCommand(Npgsql.NpgsqlConnection connection, string sql, string key, bool withThreshold)
    {
        var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.CommandTimeout = _options.CommandTimeoutSeconds;
        cmd.Parameters.AddWithValue("key", NpgsqlDbType.Varchar, key);
        if (withThreshold)
        {
            // Get and Refresh pass this parameter because slidingTouchDue refers to it; Remove
            // omits it because its SQL has no such reference.
            cmd.Parameters.AddWithValue("threshold_seconds", NpgsqlDbType.Double, _options.SlidingRefreshThreshold.TotalSeconds);
        }
        return cmd;
    }

    private NpgsqlCommand CreateSetCommand(Npgsql.NpgsqlConnection connection, string key, byte[] value, DistributedCacheEntryOptions? entryOptions)
    {
        var now = DateTimeOffset.UtcNow;
        // The timestamps are computed in the application clock, while reads compare them with the
        // database's now().
        ResolveExpiration(entryOptions, now, _options.DefaultSlidingExpiration, out var expiration, out var slidingSeconds, out var absoluteExpiration);

        var cmd = connection.CreateCommand();
        cmd.CommandText = _setSql;
        cmd.CommandTimeout = _options.CommandTimeoutSeconds;
        cmd.Parameters.AddWithValue("key", NpgsqlDbType.Varchar, key);
        cmd.Parameters.AddWithValue("value", NpgsqlDbType.Bytea, value);
        // A NULL expiration makes the read filter treat the row as never expiring.
        cmd.Parameters.AddWithValue("expiration", NpgsqlDbType.TimestampTz, (object?)expiration?.UtcDateTime ?? DBNull.Value);
        cmd.Parameters.AddWithValue("sliding_seconds", NpgsqlDbType.Bigint, (object?)slidingSeconds ?? DBNull.Value);
        cmd.Parameters.AddWithValue("absolute_expiration", NpgsqlDbType.TimestampTz, (object?)absoluteExpiration?.UtcDateTime ?? DBNull.Value);
        return cmd;
    }

    /// <summary>
    /// Resolves/validates the effective expiration. Throws ArgumentOutOfRangeException
    /// for invalid options (e.g. expiration in the past).
    /// </summary>
    internal static void ResolveExpiration(DistributedCacheEntryOptions? entryOptions, DateTimeOffset now, TimeSpan defaultSliding,
        out DateTimeOffset? expiration, out long? slidingSeconds, out DateTimeOffset? absoluteExpiration)
    {
        // AbsoluteExpirationRelativeToNow is checked first, so when both absolute forms are set,
        // AbsoluteExpiration is ignored.
        absoluteExpiration = null;

        var sliding = entryOptions?.SlidingExpiration;
        if (entryOptions?.AbsoluteExpirationRelativeToNow is { } relative)
        {
            if (relative <= TimeSpan.Zero)
                throw new ArgumentOutOfRangeException(nameof(DistributedCacheEntryOptions.AbsoluteExpirationRelativeToNow), relative, "The relative expiration value must be positive.");
            absoluteExpiration = now.Add(relative);
        }
        else if (entryOptions?.AbsoluteExpiration is { } absolute)
        {
            if (absolute <= now)
                throw new ArgumentOutOfRangeException(nameof(DistributedCacheEntryOptions.AbsoluteExpiration), absolute, "The absolute expiration value must be in the future.");
            absoluteExpiration = absolute;
        }

        // Sliding is validated after the absolute forms, so an invalid absolute value is reported
        // first.
        if (sliding is { } slidingValue && slidingValue <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(DistributedCacheEntryOptions.SlidingExpiration), slidingValue, "The sliding expiration value must be positive.");

        // Fallback: default sliding expiration when no expiration is specified at all.
        if (sliding is null && absoluteExpiration is null && defaultSliding > TimeSpan.Zero)
        {
            sliding = defaultSliding;
        }

        // Rounded up to whole seconds, so a 1.2 s sliding period is stored as 2.
        slidingSeconds = sliding is null ? null : (long)Math.Ceiling(sliding.Value.TotalSeconds);
        if (sliding is { } slidingPeriod)
        {
            // Example at time T with sliding 10 min and a relative absolute of 5 min: the
            // candidate is T+10 min, the cap T+5 min is earlier, so expiration becomes T+5 min.
            var candidate = now.Add(slidingPeriod);
            expiration = (absoluteExpiration is { } cap && cap < candidate) ? absoluteExpiration : candidate;
        }
        else
        {
            expiration = absoluteExpiration;
        }
    }

    // ------------------------------------------------------------------
    // Schema
    // ------------------------------------------------------------------

    private void EnsureSchema()
    {
        // Double-checked locking: once the flag is set, later calls return here without touching
        // the semaphore.
        if (_schemaReady) return;
        _schemaLock.Wait();
        try
        {
            // Re-checked under the lock because another caller may have finished the DDL while
            // this one waited.
            if (_schemaReady) return;
            using var connection = _dataSource.OpenConnection();
            using var cmd = CreateSchemaCommand(connection);
            cmd.ExecuteNonQuery();
            // Set only after the DDL succeeds, so a failed attempt is retried on the next call.
            _schemaReady = true;
        }
        finally
        {
            _schemaLock.Release();
        }
    }

    private async Task EnsureSchemaAsync(CancellationToken token)
    {
        if (_schemaReady) return;
        // The token only bounds the wait; once acquired, the finally block always releases the
        // semaphore.
        await _schemaLock.WaitAsync(token).ConfigureAwait(false);
        try
        {
            if (_schemaReady) return;
            await using var connection = await _dataSource.OpenConnectionAsync(token).ConfigureAwait(false);
            await using var cmd = CreateSchemaCommand(connection);
            await cmd.ExecuteNonQueryAsync(token).ConfigureAwait(false);
            _schemaReady = true;
        }
        finally
        {
            _schemaLock.Release();
        }
    }

    private NpgsqlCommand CreateSchemaCommand(Npgsql.NpgsqlConnection connection)
    {
        var cmd = connection.CreateCommand();
        // A fixed 30 seconds, independent of the configured command timeout.
        cmd.CommandTimeout = 30;

        // The table and the expiration index that the cleanup needs are created only when enabled;
        // the added columns are ensured in any case.
        var createTable = _options.CreateTableIfNotExists
            ? @"
CREATE UNLOGGED TABLE IF NOT EXISTS " + _qualifiedTable + @" (
    key character varying(255) NOT NULL PRIMARY KEY,
    value bytea NOT NULL,
    expiration timestamp with time zone,
    sliding_seconds bigint,
    absolute_expiration timestamp with time zone
);
CREATE INDEX IF NOT EXISTS " + QuoteIdentifier(_options.TableName + "_expiration_idx") + " ON " + _qualifiedTable + @" (expiration);"
            : string.Empty;

        // Sent as one multi-statement command; with creation disabled, only the two ALTERs run.
        cmd.CommandText = createTable + $@"
ALTER TABLE {_qualifiedTable} ADD COLUMN IF NOT EXISTS sliding_seconds bigint;
ALTER TABLE {_qualifiedTable} ADD COLUMN IF NOT EXISTS absolute_expiration timestamp with time zone;";
        return cmd;
    }

    private static void ValidateKey(string key)
    {
        if (string.IsNullOrEmpty(key)) throw new ArgumentNullException(nameof(key));
    }

    /// <summary>
    /// Schema and table names are embedded in the SQL templates, so they are
    /// quoted as identifiers (embedded quotes are doubled).
    /// </summary>
    private static string QuoteIdentifier(string? value)
    {
        // A blank name becomes "public" for either argument, schema or table.
        var unquoted = string.IsNullOrWhiteSpace(value) ? "public" : value.Trim();
        return '"' + unquoted.Replace("\"", "\"\"") + '"';
    }

    private static long StableHash(string value)
    {
        unchecked
        {
            // Hashes with XOR then multiply for each character, wrapping on overflow inside
            // unchecked. Unlike string.GetHashCode, which is randomized per process, this gives
            // the same value in every process.
            long hash = 1469598103934665603;
            foreach (var c in value)
            {
                hash ^= c;
                hash *= 0x100000001b3;
            }
            return hash;
        }
    }

    public void Dispose()
    {
        // Both the pool and the semaphore are disposed, so the instance must not be used
        // afterwards.
        _dataSource.Dispose();
        _schemaLock.Dispose();
    }
}
