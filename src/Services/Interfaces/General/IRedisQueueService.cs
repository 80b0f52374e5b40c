/*
 * Contract for a Redis-backed message queue split by QueueType, where the isDlq flag switches each
 * operation to the dead-letter queue. ProcessMessageAsync takes a processor that reports success
 * and a maximum retry count.
 */
using obrono.lib.helpers.Services.Repositories.General;

namespace obrono.lib.helpers.Services.Interfaces.General;

public interface IRedisQueueService
{
    Task EnqueueMessageAsync(string message, QueueType queueType = QueueType.Normal, bool isDlq = false);
    Task<string?> DequeueMessageAsync(QueueType queueType, bool isDlq = false);
    Task<string?> PeekMessageAsync(QueueType queueType, bool isDlq = false);
    Task<long> GetQueueLengthAsync(QueueType queueType, bool isDlq = false);
    /// <summary>
    /// MoveToDlqAsync, DequeueFromDlqAsync and ClearDlqAsync take no QueueType, unlike the methods
    /// that use the isDlq flag.
    /// </summary>
    Task MoveToDlqAsync(string message);
    Task<string?> DequeueFromDlqAsync();
    Task ClearQueueAsync(QueueType queueType);
    Task ClearDlqAsync();
    Task<bool> ProcessMessageAsync(Func<string, Task<bool>> messageProcessor, int maxRetryCount);
    Task MoveFromDlqToMainQueueAsync(QueueType queueType = QueueType.Normal);
}
