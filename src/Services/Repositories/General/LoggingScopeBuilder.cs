/*
 * Builds the list of key/value pairs that LogService and TimeLogger pass to ILogger.BeginScope.
 * Seven entries are always present: action, category, type, service name, version, machine name
 * and user. Trace, span, level, duration, tags, payload and error message are appended only when a
 * value is given.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace obrono.lib.helpers.Services.Repositories.General;

public static class LoggingScopeBuilder
{
    public static List<KeyValuePair<string, object>> Build(
        string action,
        string category,
        string type,
        string serviceName,
        string serviceVersion,
        LogLevel? logLevel = null,
        Exception? exception = null,
        long? duration = null,
        string? traceId = null,
        string? spanId = null,
        string[]? tags = null,
        object? additionalData = null)
    {
        var items = new List<KeyValuePair<string, object>>
        {
            new("EventAction", action),
            new("EventCategory", category),
            new("EventType", type),
            new("ServiceName", serviceName),
            new("ServiceVersion", serviceVersion),
            new("MachineName", Environment.MachineName),
            new("User", Environment.UserName)
        };

        if (!string.IsNullOrEmpty(traceId))
            items.Add(new("TraceId", traceId));

        if (!string.IsNullOrEmpty(spanId))
            items.Add(new("SpanId", spanId));

        // The level is written in upper case, for example LogLevel.Warning becomes "WARNING".
        if (logLevel != null)
            items.Add(new("LogLevel", logLevel.ToString()?.ToUpperInvariant()));

        if (duration != null)
            items.Add(new("EventDuration", duration.ToString()));

        // An empty tag array is skipped like null; ["db", "slow"] becomes "db,slow".
        if (tags != null && tags.Any())
            items.Add(new("Tags", string.Join(",", tags)));

        // The whole object is stored as one JSON string, not flattened into separate fields, with
        // secret-named values redacted and the size capped by LogPayload.
        if (additionalData != null)
            items.Add(new("AdditionalData", LogPayload.Serialize(additionalData)));

        // Only the message is stored here.
        if (exception != null)
            items.Add(new("ErrorMessage", exception?.Message));

        return items;
    }
}
