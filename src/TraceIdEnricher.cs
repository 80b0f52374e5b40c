/*
 * Adds a TraceId property to each log event, taken from the current Activity's trace id or, when
 * there is no Activity, from ExecutionContext.TraceIdentifier; a blank id adds nothing, and an
 * existing TraceId is overwritten.
 */
using Serilog.Core;
using Serilog.Events;
using System.Diagnostics;

public class TraceIdEnricher : ILogEventEnricher
{
    public const string PropertyName = "TraceId";

    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        string? traceId = Activity.Current?.TraceId.ToString()
                          ?? obrono.lib.helpers.Logging.ExecutionContext.TraceIdentifier;

        if (!string.IsNullOrWhiteSpace(traceId))
        {
            var property = propertyFactory.CreateProperty(PropertyName, traceId);
            logEvent.AddOrUpdateProperty(property);
        }
    }
}
