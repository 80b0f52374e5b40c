/*
 * Times an operation from construction to Dispose and then writes one Information entry whose
 * scope has category "performance", type "timing" and the elapsed milliseconds as EventDuration.
 * LogService.MeasureTime creates it, so a using block around the timed work is the usual pattern.
 */
using obrono.lib.helpers.Services.Repositories.General;
using Microsoft.Extensions.Logging;
using OpenTelemetry.Resources;
using System.Diagnostics;

namespace obrono.lib.helpers.Services.Repositories.General;

public class TimeLogger : IDisposable
{
    private readonly string _operationName;
    private readonly string _serviceName;
    private readonly string _version;
    private readonly string[]? _tags;
    private readonly string? _traceId;
    private readonly ILogger _logger;
    private readonly Stopwatch _stopwatch;

    public TimeLogger(string operationName, string serviceName, string version, string[]? tags, string? traceId, ILogger logger)
    {
        _operationName = operationName;
        _serviceName = serviceName;
        _version = version;
        _tags = tags;
        // The trace id is fixed at construction, using the current activity when the caller passes
        // none.
        _traceId = traceId ?? Activity.Current?.TraceId.ToString();
        _logger = logger;
        _stopwatch = Stopwatch.StartNew();
    }



    public void Dispose()
    {
        try
        {
            _stopwatch.Stop();

            var currentTrace = Activity.Current;
            var traceId = currentTrace?.TraceId.ToString();
            // The span id is read at disposal, so it belongs to whatever activity is current when
            // the timer ends.
            var spanId = currentTrace?.SpanId.ToString();

            var duration = _stopwatch.ElapsedMilliseconds;

            var scopeItems = LoggingScopeBuilder.Build(
                action: _operationName,
                category: "performance",
                type: "timing",
                serviceName: _serviceName,
                serviceVersion: _version,
                logLevel: LogLevel.Information,
                exception: null,
                duration: duration,
                // The trace given or current at the start wins over the one current now.
                traceId: _traceId ?? traceId,
                spanId: spanId,
                tags: _tags,
                additionalData: null);

            using (_logger.BeginScope(scopeItems))
            {
                _logger.LogInformation("{OperationName}", _operationName);
            }
        }
        catch (Exception ex)
        {
            // A failure while building or writing the timing entry is logged as an error instead
            // of being thrown out of Dispose.
            _logger.LogError(ex, "{OperationName}", _operationName);
        }
    }
}
