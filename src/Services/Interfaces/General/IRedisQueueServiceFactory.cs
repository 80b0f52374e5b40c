/*
 * Creates a queue service for a named queue, using Redis database 10 by default.
 */
namespace obrono.lib.helpers.Services.Interfaces.General;

public interface IRedisQueueServiceFactory
{
    IRedisQueueService CreateService(string queueName, int redisDatabaseId = 10);
}
