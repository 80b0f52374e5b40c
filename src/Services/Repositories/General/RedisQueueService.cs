/*
 * Runs a Redis-list queue named by the caller. Each list has a companion set of SHA-256 hashes,
 * which stops a message from being queued twice while it is still waiting. Every queue derives
 * keys for its main list, its dead-letter list and an in-flight list, each with its own set.
 * ProcessMessageAsync pops a message from the main list and parks it in the in-flight list while
 * the processor retries with growing delays. If every attempt fails, the message moves to the
 * dead-letter list. The factory builds instances bound to one queue name and one database.
 */
using obrono.lib.helpers.Helpers.General;
using obrono.lib.helpers.Services.Interfaces.General;
using Newtonsoft.Json;
using StackExchange.Redis;
using System.Security.Cryptography;
using System.Text;

namespace obrono.lib.helpers.Services.Repositories.General;

public class RedisQueueService : LogBaseService<RedisQueueService>, IRedisQueueService
{
    private readonly IDatabase _db;
    private readonly string _queueName;

    public RedisQueueService(ILogService<RedisQueueService> logger, IConnectionMultiplexer redis, string queueName, int redisDatabaseId = 10)
        : base(logger)
    {
        _db = redis.GetDatabase(redisDatabaseId);
        _queueName = queueName;
    }

    public async Task EnqueueMessageAsync(string serializedMessage, QueueType queueType = QueueType.Normal, bool isDlq = false)
    {
        var messageHash = GetMessageHash(serializedMessage);
        var (queueName, uniqueListKey) = GetQueueName(queueType, isDlq);

        // A duplicate is dropped without any signal to the caller. Adding the hash tells in one
        // step whether it was already there, so of two producers of one message only one pushes.
        if (!await _db.SetAddAsync(uniqueListKey, messageHash).ConfigureAwait(false))
        {
            return;
        }

        await _db.ListRightPushAsync(queueName, serializedMessage).ConfigureAwait(false); 
    }

    public async Task<string?> DequeueMessageAsync(QueueType queueType, bool isDlq = false)
    {
        var (queueName, uniqueListKey) = GetQueueName(queueType, isDlq);

        // The hash is removed only after the pop, so the same message can be queued again once it
        // has left the list.
        var serializedMessage = (string?) await _db.ListLeftPopAsync(queueName).ConfigureAwait(false);

        if (serializedMessage == null)
        {
            return null;
        }

        var messageHash = GetMessageHash(serializedMessage);
        await _db.SetRemoveAsync(uniqueListKey, messageHash).ConfigureAwait(false);

        return serializedMessage;
    }

    public async Task<string?> PeekMessageAsync(QueueType queueType, bool isDlq = false)
    {
        var (queueName, _) = GetQueueName(queueType, isDlq);
        // Index 0 is the head, the message DequeueMessageAsync would pop next. Nothing is removed.
        var message = await _db.ListGetByIndexAsync(queueName, 0).ConfigureAwait(false);

        if (message.HasValue)
        {
            return message.ToString();
        }

        return null;
    }

    public async Task<long> GetQueueLengthAsync(QueueType queueType, bool isDlq = false)
    {
        var (queueName, _) = GetQueueName(queueType, isDlq);
        return await _db.ListLengthAsync(queueName).ConfigureAwait(false);
    }
    public async Task MoveToDlqAsync(string message)
    {
        // Dead-letter messages also pass the duplicate check, against the dead-letter list's own
        // hash set.
        await EnqueueMessageAsync(message, QueueType.Normal, true).ConfigureAwait(false);
    }

    public async Task<string?> DequeueFromDlqAsync()
    {
        return await DequeueMessageAsync(QueueType.Normal, true).ConfigureAwait(false);
    }

    public async Task ClearQueueAsync(QueueType queueType)
    {        
        // Only the non-dead-letter list of this queue type is cleared. ClearDlqAsync handles the
        // dead-letter list.
        var (queueName, uniqueListKey) = GetQueueName(queueType);

        await _db.KeyDeleteAsync(queueName).ConfigureAwait(false);
        // The hash set goes with the list, so a cleared message can be queued again.
        await _db.KeyDeleteAsync(uniqueListKey).ConfigureAwait(false);
    }

    public async Task ClearDlqAsync()
    {
        var (dlqName, uniqueListKeyDlq) = GetQueueName(QueueType.Normal, true);
        await _db.KeyDeleteAsync(dlqName).ConfigureAwait(false);
        await _db.KeyDeleteAsync(uniqueListKeyDlq).ConfigureAwait(false);
    }

    public async Task<bool> ProcessMessageAsync(Func<string, Task<bool>> messageProcessor, int maxRetryCount)
    {
        var message = await DequeueMessageAsync(QueueType.Normal).ConfigureAwait(false);

        if (message == null)
        {
            return false;
        }

        // Adiciona a mensagem à fila InFlight
        await EnqueueMessageAsync(message, QueueType.InFlight);

        // maxRetryCount is the total number of attempts. With 3, the processor runs at most three
        // times, waiting 100, 200 and 300 ms after the failures. With 0 or less it never runs, and
        // the message goes straight to the dead-letter list.
        int retryCount = 0;
        bool processed = false;

        while (retryCount < maxRetryCount)
        {
            processed = await messageProcessor(message);

            if (processed)
            {
                // Remove a mensagem da fila InFlight após processamento bem-sucedido
                await RemoveFromInFlightAsync(message).ConfigureAwait(false);
                break;
            }

            retryCount++;
            await Task.Delay(100 * retryCount);
        }

        if (!processed)
        {
            // The dead-letter push comes before the in-flight removal, so a stop between the two
            // leaves the message in InFlight rather than nowhere.
            await MoveToDlqAsync(message).ConfigureAwait(false);
            await RemoveFromInFlightAsync(message).ConfigureAwait(false);
        }

        return processed;
    }

    /// <summary>
    /// Takes this message, not whichever is at the head, out of InFlight, where other workers keep
    /// theirs at the same time.
    /// </summary>
    private async Task RemoveFromInFlightAsync(string message)
    {
        var (queueName, uniqueListKey) = GetQueueName(QueueType.InFlight);
        // A count of 1 removes just the first matching element from the head. The message's hash
        // is then dropped from the in-flight set.
        await _db.ListRemoveAsync(queueName, message, 1).ConfigureAwait(false);
        await _db.SetRemoveAsync(uniqueListKey, GetMessageHash(message)).ConfigureAwait(false);
    }

    public async Task MoveFromDlqToMainQueueAsync(QueueType queueType = QueueType.Normal)
    {
        // The length is read once, so the loop pops that many times even if the list changes
        // meanwhile. A null pop from an emptied list is skipped. Messages whose hash is still in
        // the main set are dropped by the duplicate check.
        long dlqLength = await GetQueueLengthAsync(queueType, true).ConfigureAwait(false);

        for (long i = 0; i < dlqLength; i++)
        {
            var serializedMessage = await DequeueMessageAsync(queueType, true).ConfigureAwait(false);
            if (serializedMessage != null)
            {
                await EnqueueMessageAsync(serializedMessage, queueType).ConfigureAwait(false);
            }
        }
    }

    private string GetMessageHash<T>(T message)
    {
        // The message is serialized to JSON first, so a string is hashed with its surrounding
        // quotes and escapes. The result is 64 lowercase hex characters.
        var serializedMessage = JsonConvert.SerializeObject(message);
        using var sha256 = SHA256.Create();
        var bytes = Encoding.UTF8.GetBytes(serializedMessage);
        var hashBytes = sha256.ComputeHash(bytes);

        return BitConverter.ToString(hashBytes).Replace("-", "").ToLower();
    }

    private (string queueName, string uniqueListKey) GetQueueName(QueueType queueType, bool isDlq = false)
    {
        // For a queue named orders the keys are orders and orders-unique-set, orders-dlq and
        // orders-dlq-unique-set, and orders-inflight and orders-inflight-unique-set.
        var queueName = _queueName + (isDlq ? "-dlq" : "");
        var uniqueListKey = _queueName + (isDlq ? "-dlq" : "") + "-unique-set";

        switch (queueType)
        {
            case QueueType.InFlight:                
                queueName = _queueName + "-inflight" + (isDlq ? "-dlq" : "");
                uniqueListKey = _queueName + "-inflight" + (isDlq ? "-dlq" : "") + "-unique-set";
                return (queueName, uniqueListKey);
            default:
                return (queueName, uniqueListKey);
        }
    }
}

public class RedisQueueServiceFactory : IRedisQueueServiceFactory
{
    private readonly IConnectionMultiplexer _redis;
    private readonly ILogService<RedisQueueService> _logger;

    public RedisQueueServiceFactory(ILogService<RedisQueueService> logger, IConnectionMultiplexer redis)
    {
        _redis = redis;
        _logger = logger;
    }

    public IRedisQueueService CreateService(string queueName, int redisDatabaseId = 10)
    { 
        return new RedisQueueService(_logger, _redis, queueName, redisDatabaseId);
    }
}
