/*
 * Checks RedisClientService key/value storage and the queues from RedisQueueServiceFactory against
 * a real Redis. Every key and queue name starts with a random per-test prefix, so tests never see
 * each other's data. The queue tests rely on a normal list, an in-flight list and a dead-letter
 * queue. ProcessMessageAsync keeps a message in flight while its handler runs and removes it on
 * success. After the given number of failed tries, it parks the message in the dead-letter queue.
 */
using obrono.lib.helpers.Services.Interfaces.General;
using obrono.lib.helpers.Services.Repositories.General;
using obrono.lib.helpers.Tests.Support;
using StackExchange.Redis;

namespace obrono.lib.helpers.Tests;

/// <summary>J16 (Redis key/value) and J17 (Redis work queues), against the Redis that .ci/run starts.</summary>
public class RedisTests
{
    public record Note(string Text, int Count);

    private readonly string _prefix = "test-" + Guid.NewGuid().ToString("N");

    private static ServiceProvider Services() => Library.Services(Library.Configuration(("Program:RedisConnection", Library.Redis)), wire: services => services
        .AddSingleton<IRedisClientService, RedisClientService>()
        .AddSingleton<IConnectionMultiplexer>(_ => ConnectionMultiplexer.Connect(Library.Redis))
        .AddSingleton<IRedisQueueServiceFactory, RedisQueueServiceFactory>());

    [Fact]
    public async Task Keeps_reads_expires_searches_and_removes_values()
    {
        using var provider = Services();
        var redis = provider.GetRequiredService<IRedisClientService>();

        Assert.True(await redis.AddAsync(_prefix + ":text", "hello"));
        // The note expires 700 ms from now, and the one-second delay below lets it lapse.
        Assert.True(await redis.AddAsync(_prefix + ":note", new Note("pen", 2), DateTimeOffset.UtcNow.AddMilliseconds(700)));
        Assert.Equal("hello", await redis.GetAsync(_prefix + ":text"));
        Assert.Equal(new Note("pen", 2), await redis.GetAsync<Note>(_prefix + ":note"));
        // Searching with the bare prefix finds both keys.
        Assert.Equal(2, (await redis.SearchByKeyAsync(_prefix))!.Count);

        Assert.True(await redis.UpdateAsync(_prefix + ":text", "again", dbID: 0));
        Assert.Equal("again", await redis.GetAsync(_prefix + ":text"));
        await Task.Delay(1000);
        Assert.False(await redis.ExistsAsync(_prefix + ":note"));
        Assert.Null(await redis.GetAsync<Note>(_prefix + ":note"));

        Assert.True(await redis.RemoveAsync(_prefix + ":text"));
        Assert.False(await redis.ExistsAsync(_prefix + ":text"));
    }

    [Fact]
    public async Task A_queue_drops_waiting_duplicates_and_hands_messages_out_first_in_first_out()
    {
        using var provider = Services();
        var queue = provider.GetRequiredService<IRedisQueueServiceFactory>().CreateService(_prefix);

        await queue.EnqueueMessageAsync("a");
        await queue.EnqueueMessageAsync("b");
        await queue.EnqueueMessageAsync("a");
        // The second a is dropped because an a is still waiting, which leaves two messages.
        Assert.Equal(2, await queue.GetQueueLengthAsync(QueueType.Normal));
        Assert.Equal("a", await queue.PeekMessageAsync(QueueType.Normal));

        var seen = new List<string>();
        // One call handles only the head message, a, and removes it from in flight once the
        // handler returns true.
        Assert.True(await queue.ProcessMessageAsync(m => { seen.Add(m); return Task.FromResult(true); }, 3));
        Assert.Equal(["a"], seen);
        Assert.Equal(0, await queue.GetQueueLengthAsync(QueueType.InFlight));

        await queue.EnqueueMessageAsync("a");
        Assert.Equal("b", await queue.DequeueMessageAsync(QueueType.Normal));
        // After processing, a can be queued again and goes behind b.
        Assert.Equal("a", await queue.DequeueMessageAsync(QueueType.Normal));
        Assert.Null(await queue.DequeueMessageAsync(QueueType.Normal));
    }

    [Fact]
    public async Task A_worker_that_finishes_first_takes_only_its_own_message_out_of_in_flight()
    {
        using var provider = Services();
        var queue = provider.GetRequiredService<IRedisQueueServiceFactory>().CreateService(_prefix);
        await queue.EnqueueMessageAsync("slow");
        await queue.EnqueueMessageAsync("fast");

        var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var release = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The slow handler keeps its message in flight until release completes, so the fast one
        // finishes first.
        var slow = queue.ProcessMessageAsync(_ => { started.SetResult(); return release.Task; }, 3);
        await started.Task;
        Assert.True(await queue.ProcessMessageAsync(_ => Task.FromResult(true), 3));

        // The fast worker removed only its own message, and slow is still in flight.
        Assert.Equal("slow", await queue.PeekMessageAsync(QueueType.InFlight));
        release.SetResult(true);
        Assert.True(await slow);
        Assert.Equal(0, await queue.GetQueueLengthAsync(QueueType.InFlight));
    }

    [Fact]
    public async Task A_message_that_keeps_failing_is_retried_then_parked_in_the_dead_letter_queue_and_can_be_moved_back()
    {
        using var provider = Services();
        var queue = provider.GetRequiredService<IRedisQueueServiceFactory>().CreateService(_prefix);
        await queue.EnqueueMessageAsync("bad");

        var tries = 0;
        // A handler that returns false runs three times, the limit passed in, before the message
        // is parked.
        Assert.False(await queue.ProcessMessageAsync(_ => { tries++; return Task.FromResult(false); }, 3));
        Assert.Equal(3, tries);
        Assert.Equal(0, await queue.GetQueueLengthAsync(QueueType.Normal));
        Assert.Equal(0, await queue.GetQueueLengthAsync(QueueType.InFlight));
        Assert.Equal("bad", await queue.PeekMessageAsync(QueueType.Normal, isDlq: true));

        await queue.MoveFromDlqToMainQueueAsync();
        Assert.Equal(0, await queue.GetQueueLengthAsync(QueueType.Normal, isDlq: true));
        Assert.Equal("bad", await queue.DequeueMessageAsync(QueueType.Normal));
        // The message was moved back and then dequeued directly, so this call finds no message and
        // returns false.
        Assert.False(await queue.ProcessMessageAsync(_ => Task.FromResult(true), 3));
    }
}
