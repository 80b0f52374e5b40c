/*
 * Runs a hosted background loop that removes expired rows from the Postgres distributed cache.
 * After a random start delay, it repeats a cycle once per ExpiredItemsDeletionInterval. Each cycle
 * first checks that the expiration column is indexed, then passes DeleteExpiredAsync to the
 * cache's TryRunExclusiveAsync. Failures other than shutdown are logged, and the loop carries on.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace obrono.lib.helpers.Services.Repositories.General.Cache
{
    public sealed class PostgresDistributedCacheCleanupService : BackgroundService
    {
        private readonly PostgresDistributedCache _cache;
        private readonly ILogger<PostgresDistributedCacheCleanupService> _logger;

        public PostgresDistributedCacheCleanupService(
            PostgresDistributedCache cache,
            ILogger<PostgresDistributedCacheCleanupService> logger)
        {
            _cache = cache;
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            var interval = _cache.Options.ExpiredItemsDeletionInterval;
            if (interval is null || interval <= TimeSpan.Zero)
                return; // limpeza agendada desativada

            // Pequeno atraso inicial com jitter: em multi-instância todas subiriam
            // sincronizadas.
            await DelayAsync(TimeSpan.FromSeconds(System.Random.Shared.Next(30, 90)), stoppingToken)
                .ConfigureAwait(false);

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // Sem índice na coluna de expiração, o DELETE varre a tabela toda.
                    // Pular o ciclo enquanto o índice não existir evita essas varreduras.
                    if (!await _cache.HasExpirationIndexAsync(stoppingToken).ConfigureAwait(false))
                    {
                        _logger.LogWarning(
                            "Distributed cache cleanup skipped: no index on the expiration column. Create it with CREATE INDEX CONCURRENTLY.");
                        await DelayAsync(interval.Value, stoppingToken).ConfigureAwait(false);
                        // continue skips the delay at the end of the loop, so a skipped cycle
                        // waits one interval, not two.
                        continue;
                    }

                    await _cache.TryRunExclusiveAsync(
                        DeleteExpiredAsync,
                        stoppingToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Distributed cache cleanup failed");
                }

                // This runs after a finished cycle and after a logged failure alike, so a failing
                // database is retried once per interval rather than in a tight loop.
                await DelayAsync(interval.Value, stoppingToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// A batch that returns at least ExpiredItemsDeletionBatchSize rows is taken to mean more
        /// may remain. With size 1000 and batches of 1000, 1000 and 340, it makes three calls,
        /// pauses twice for 100 ms and logs 2340.
        /// </summary>
        private async Task DeleteExpiredAsync(CancellationToken token)
        {
            var batchSize = _cache.Options.ExpiredItemsDeletionBatchSize;
            var total = 0;
            int deleted;

            do
            {
                deleted = await _cache.DeleteExpiredBatchAsync(token).ConfigureAwait(false);
                total += deleted;

                // Pequena pausa entre lotes para não monopolizar o banco/locks.
                if (deleted >= batchSize)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(100), token).ConfigureAwait(false);
                }
            }
            while (deleted >= batchSize && !token.IsCancellationRequested);

            if (total > 0)
            {
                _logger.LogInformation(
                    "Distributed cache cleanup removed {Count} expired entries", total);
            }
        }

        private static async Task DelayAsync(TimeSpan delay, CancellationToken token)
        {
            try
            {
                await Task.Delay(delay, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Shutdown do host; o loop externo encerra pelo IsCancellationRequested.
            }
        }
    }
}
