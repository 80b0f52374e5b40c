/*
 * Keeps every log entry in a thread-safe queue with its category, level, rendered message,
 * exception and active scope fields, so tests can inspect what the library logged. Implementing
 * ISupportExternalScope lets the logging factory hand in its shared scope provider, so scopes
 * begun through other loggers appear in these entries too.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace obrono.lib.helpers.Tests.Support;

/// <summary>One entry as a logger provider saw it, with the scope fields flattened.</summary>
public record CapturedEntry(string Category, LogLevel Level, string Message, Exception? Exception, IReadOnlyDictionary<string, string?> Scope);

/// <summary>Logger provider that keeps every entry, with its scope key/value pairs.</summary>
public sealed class CapturedLogs : ILoggerProvider, ISupportExternalScope
{
    /// <summary>
    /// Used only until the factory calls SetScopeProvider with its shared provider.
    /// </summary>
    private IExternalScopeProvider _scopes = new LoggerExternalScopeProvider();

    public ConcurrentQueue<CapturedEntry> Entries { get; } = new();

    public ILogger CreateLogger(string categoryName) => new Logger(this, categoryName);

    public void SetScopeProvider(IExternalScopeProvider scopeProvider) => _scopes = scopeProvider;

    public void Dispose() { }

    private sealed class Logger(CapturedLogs owner, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => owner._scopes.Push(state);

        /// <summary>
        /// The provider filters nothing itself; any level the factory lets through is kept.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            var scope = new Dictionary<string, string?>();
            // Scopes are visited from outermost to innermost and only key/value states are kept,
            // so an inner scope's key overwrites the same key from an outer scope, and a null
            // value stays null.
            owner._scopes.ForEachScope((s, d) =>
            {
                if (s is IEnumerable<KeyValuePair<string, object>> pairs)
                    foreach (var pair in pairs)
                        d[pair.Key] = pair.Value?.ToString();
            }, scope);
            // The message is rendered once, when the entry is logged.
            owner.Entries.Enqueue(new CapturedEntry(category, logLevel, formatter(state, exception), exception, scope));
        }
    }
}
