/*
 * Wraps another IDistributedCache so that every get, set, refresh and remove goes through Execute
 * or ExecuteAsync, which bound the call by a timeout and turn failures into a null result. A
 * failure calls Trip, which stores a deadline in _openUntilTicks. Until Environment.TickCount64
 * passes that deadline, IsOpen is true and calls return null without touching the inner cache. The
 * deadline is the only shared mutable state and is read and written with Interlocked, so
 * concurrent callers see one window. After the window ends the next call tries the store again,
 * and another failure reopens the circuit.
 */
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;

namespace obrono.lib.helpers.Services.Repositories.General.Cache;

/// <summary>
/// A <see cref="IDistributedCache"/> decorator that makes cache failures non-fatal.
/// A cache miss already means "read from the database", so when the backing store (for
/// example Redis) is unreachable this decorator logs, opens a short circuit for a fixed
/// window, and serves the caller's fallback rather than propagating the exception.
/// </summary>
public sealed class ResilientDistributedCache : IDistributedCache
{
    private readonly IDistributedCache _inner;
    private readonly ILogger? _logger;
    private readonly TimeSpan _breakDuration;
    private readonly TimeSpan _operationTimeout;

    /// <summary>
    /// Holds the deadline in TickCount64 milliseconds, not DateTime ticks, and starts at zero so
    /// the circuit starts closed; for example, with the 30 s default, a trip at 1,000,000 ms sets
    /// it to 1,030,000.
    /// </summary>
    private long _openUntilTicks;

    public ResilientDistributedCache(
        IDistributedCache inner,
        ILogger? logger = null,
        TimeSpan? breakDuration = null,
        TimeSpan? operationTimeout = null)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _logger = logger;
        _breakDuration = breakDuration ?? TimeSpan.FromSeconds(30);
        _operationTimeout = operationTimeout ?? TimeSpan.FromSeconds(2);
    }

    /// <summary>
    /// Interlocked.Read keeps the 64-bit read atomic on 32-bit platforms as well.
    /// </summary>
    internal bool IsOpen => Environment.TickCount64 < Interlocked.Read(ref _openUntilTicks);

    public byte[]? Get(string key) =>
        Execute(() => _inner.Get(key), fallback: null);

    public Task<byte[]?> GetAsync(string key, CancellationToken token = default) =>
        ExecuteAsync(() => _inner.GetAsync(key, token), fallback: null, token);

    /// <summary>
    /// Void operations use object? with a null result only to share the generic helpers, and that
    /// null is discarded.
    /// </summary>
    public void Set(string key, byte[] value, DistributedCacheEntryOptions options) =>
        Execute<object?>(() => { _inner.Set(key, value, options); return null; }, fallback: null);

    public Task SetAsync(string key, byte[] value, DistributedCacheEntryOptions options, CancellationToken token = default) =>
        ExecuteAsync<object?>(async () => { await _inner.SetAsync(key, value, options, token).ConfigureAwait(false); return null; }, fallback: null, token);

    public void Refresh(string key) =>
        Execute<object?>(() => { _inner.Refresh(key); return null; }, fallback: null);

    public Task RefreshAsync(string key, CancellationToken token = default) =>
        ExecuteAsync<object?>(async () => { await _inner.RefreshAsync(key, token).ConfigureAwait(false); return null; }, fallback: null, token);

    public void Remove(string key) =>
        Execute<object?>(() => { _inner.Remove(key); return null; }, fallback: null);

    public Task RemoveAsync(string key, CancellationToken token = default) =>
        ExecuteAsync<object?>(async () => { await _inner.RemoveAsync(key, token).ConfigureAwait(false); return null; }, fallback: null, token);

    private T? Execute<T>(Func<T?> action, T? fallback)
    {
        if (IsOpen)
        {
            return fallback;
        }

        try
        {
            // The synchronous call runs on the thread pool so the caller can stop waiting after
            // _operationTimeout, but the abandoned work keeps running.
            var task = Task.Run(action);
            if (!task.Wait(_operationTimeout))
            {
                // Observes any later fault of the abandoned task so its exception is not left
                // unobserved; the TimeoutException then trips the circuit through the catch below.
                task.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                throw new TimeoutException($"Distributed cache operation exceeded {_operationTimeout.TotalMilliseconds:F0} ms.");
            }

            return task.Result;
        }
        catch (Exception ex)
        {
            Trip(ex);
            return fallback;
        }
    }

    private async Task<T?> ExecuteAsync<T>(Func<Task<T?>> action, T? fallback, CancellationToken token)
    {
        if (IsOpen)
        {
            return fallback;
        }

        try
        {
            var task = action();
            // The delay races the task rather than cancelling it, so a slow store call keeps
            // running after the caller has received the fallback.
            var completed = await Task.WhenAny(task, Task.Delay(_operationTimeout)).ConfigureAwait(false);
            if (!ReferenceEquals(completed, task))
            {
                task.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                throw new TimeoutException($"Distributed cache operation exceeded {_operationTimeout.TotalMilliseconds:F0} ms.");
            }

            return await task.ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // The caller gave up, the store did not fail: the circuit stays as it is.
            throw;
        }
        catch (Exception ex)
        {
            Trip(ex);
            return fallback;
        }
    }

    private void Trip(Exception ex)
    {
        // Each failure sets the deadline to now plus the break window, replacing any earlier
        // deadline.
        Interlocked.Exchange(ref _openUntilTicks, Environment.TickCount64 + (long)_breakDuration.TotalMilliseconds);

        _logger?.LogWarning(
            ex,
            "Distributed cache unavailable; bypassing cache for {Seconds}s and reading from the database.",
            _breakDuration.TotalSeconds);
    }
}
