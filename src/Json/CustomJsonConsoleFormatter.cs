using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Logging.Console;
using Newtonsoft.Json;

namespace obrono.lib.helpers.Json;

/// <summary>
/// Console formatter named "customJsonFormatter": one JSON object a line with the UTC timestamp,
/// level, category, message, the exception message when there is one, and the scope values.
/// </summary>
public class CustomJsonConsoleFormatter : ConsoleFormatter
{
    public CustomJsonConsoleFormatter() : base("customJsonFormatter")
    {
    }

    public override void Write<TState>(in LogEntry<TState> logEntry, IExternalScopeProvider? scopeProvider, TextWriter textWriter)
    {
        var message = logEntry.Formatter?.Invoke(logEntry.State, logEntry.Exception);
        if (message is null && logEntry.Exception is null)
            return;

        using var writer = new JsonTextWriter(textWriter) { Formatting = Formatting.None, CloseOutput = false };
        writer.WriteStartObject();
        writer.WritePropertyName("@timestamp");
        writer.WriteValue(DateTime.UtcNow.ToString("o"));
        writer.WritePropertyName("log.level");
        writer.WriteValue(logEntry.LogLevel.ToString().ToLowerInvariant());
        writer.WritePropertyName("category");
        writer.WriteValue(logEntry.Category);
        writer.WritePropertyName("message");
        writer.WriteValue(message);

        if (logEntry.Exception != null)
        {
            writer.WritePropertyName("error");
            writer.WriteStartObject();
            writer.WritePropertyName("message");
            writer.WriteValue(logEntry.Exception.Message);
            writer.WriteEndObject();
        }

        // Scopes built by LoggingScopeBuilder are key/value lists: each key becomes a field.
        scopeProvider?.ForEachScope((scope, w) =>
        {
            if (scope is IEnumerable<KeyValuePair<string, object>> items)
            {
                foreach (var item in items)
                {
                    w.WritePropertyName(item.Key);
                    w.WriteValue(item.Value?.ToString());
                }
            }
        }, writer);

        writer.WriteEndObject();
        writer.Flush();
        textWriter.WriteLine();
    }
}
