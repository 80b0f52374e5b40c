/*
 * An in-memory ISession that is also its own ISessionFeature, so Context gives a
 * DefaultHttpContext whose Session works without the session middleware or a host.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Http.Features;

namespace obrono.lib.helpers.Tests.Support;

/// <summary>A session kept in a dictionary, for an HttpContext built without a host.</summary>
public sealed class MemorySession : ISession, ISessionFeature
{
    private readonly Dictionary<string, byte[]> _values = new();

    public static DefaultHttpContext Context()
    {
        var context = new DefaultHttpContext();
        context.Features.Set<ISessionFeature>(new MemorySession());
        return context;
    }

    /// <summary>
    /// The getter returns this same session and the setter ignores what it is given.
    /// </summary>
    ISession ISessionFeature.Session { get => this; set { } }
    public bool IsAvailable => true;
    public string Id => "memory";
    public IEnumerable<string> Keys => _values.Keys;
    public void Clear() => _values.Clear();
    /// <summary>
    /// Nothing is stored outside the dictionary, so commit and load have nothing to do.
    /// </summary>
    public Task CommitAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task LoadAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public void Remove(string key) => _values.Remove(key);
    /// <summary>
    /// Setting an existing key replaces its bytes.
    /// </summary>
    public void Set(string key, byte[] value) => _values[key] = value;
    public bool TryGetValue(string key, [NotNullWhen(true)] out byte[]? value) => _values.TryGetValue(key, out value);
}
