/*
 * A Serilog enricher that gives every event a "Tags" property of "logentry" unless the event
 * already has one.
 */
using Serilog.Core;
using Serilog.Events;

namespace obrono.lib.helpers.Helpers.Logging;

public class DefaultTagsEnricher : ILogEventEnricher
{
    private readonly LogEventProperty _tags;

    public DefaultTagsEnricher()
    {
        _tags = new LogEventProperty("Tags", new ScalarValue("logentry"));
    }

    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        // A Tags value set elsewhere is kept.
        logEvent.AddPropertyIfAbsent(_tags);
    }
}
