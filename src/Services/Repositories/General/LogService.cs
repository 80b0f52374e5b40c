/*
 * Writes structured application log entries through ILogger, attaching a scope of fields built by
 * LoggingScopeBuilder to each entry. Every public log method funnels into the private Log method.
 * Log reads the trace and span ids from Activity.Current, so the entry is tied to whatever
 * activity is running on the calling thread. MeasureTime hands the same service name, version and
 * logger to a TimeLogger, which writes its own entry when it is disposed. LogCustomAsync takes
 * category, type, level and duration from a LogResult instead of fixed values.
 */
using obrono.lib.helpers.Models.Log;
using obrono.lib.helpers.Services.Interfaces.General;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using OpenTelemetry.Exporter;
using OpenTelemetry.Logs;
using OpenTelemetry.Metrics;
using OpenTelemetry.Resources;
using System.Diagnostics;

namespace obrono.lib.helpers.Services.Repositories.General;

public class LogService<T> : ILogService<T>
{
    private readonly ILogger<T> _logger;
    private readonly IConfiguration _configuration;
    private readonly string _serviceName;
    private readonly string _appVersion;
    private readonly ActivitySource _activitySource;

    public LogService(IConfiguration configuration, ILogger<T> logger)
    {
        _configuration = configuration;
        _logger = logger;
        // If the configuration keys are missing, the name falls back to the app domain name and
        // the version to "0.1.0-undefined"; both values end up in every scope this service builds.
        _serviceName = configuration["Logging:ProductInformation:ProductName"] ?? AppDomain.CurrentDomain.FriendlyName;
        _appVersion = configuration["Logging:ProductInformation:ProductVersion"] ?? "0.1.0-undefined";
        _activitySource = new ActivitySource(_serviceName + ".App", _appVersion);
    }

    public void LogInformation(string operationName, string[]? tags = null)
        => Log(LogLevel.Information, operationName, null, tags);

    public void LogInformation(string operationName, object additionalData, string[]? tags = null)
        => Log(LogLevel.Information, operationName, additionalData, tags);

    public void LogWarning(string operationName, string[]? tags = null)
        => Log(LogLevel.Warning, operationName, null, tags);

    public void LogWarning(string operationName, object additionalData, string[]? tags = null)
        => Log(LogLevel.Warning, operationName, additionalData, tags);

    public void LogError(string operationName, string[]? tags = null)
        => Log(LogLevel.Error, operationName, null, tags);

    public void LogError(string operationName, object additionalData, string[]? tags = null)
        => Log(LogLevel.Error, operationName, additionalData, tags);

    public void LogError(Exception ex, string operationName, string[]? tags = null)
        => Log(LogLevel.Error, operationName, null, tags, ex);

    public void LogError(Exception ex, string operationName, object additionalData, string[]? tags = null)
        => Log(LogLevel.Error, operationName, additionalData, tags, ex);

    private void Log(
        LogLevel level,
        string operationName,
        object? additionalData = null,
        string[]? tags = null,
        Exception? ex = null)
    {
        // With no current activity, traceId and spanId are null, and the builder then leaves them
        // out of the scope.
        var activity = Activity.Current;

        var scopeItems = LoggingScopeBuilder.Build(
            action: operationName,
            category: "application",
            type: "log",
            serviceName: _serviceName,
            serviceVersion: _appVersion,
            logLevel: level,
            exception: ex,
            traceId: activity?.TraceId.ToString(),
            spanId: activity?.SpanId.ToString(),
            tags: tags,
            additionalData: additionalData
        );

        // The scope only wraps the single Log call, so its fields attach to this entry alone. When
        // an exception is given, it is also passed to the logger, so its full details are logged
        // along with the ErrorMessage field.
        using (_logger.BeginScope(scopeItems))
        {
            if (ex != null)
                _logger.Log(level, ex, "Error: {OperationName}", operationName);
            else
                _logger.Log(level, "{OperationName}", operationName);
        }
    }

    /// <summary>
    /// Nothing is written until the returned object is disposed, so callers wrap the timed work in
    /// a using block. Only the trace id is captured here; the span id is read when the timer is
    /// disposed.
    /// </summary>
    public IDisposable MeasureTime(string operationName, params string[]? tags)
    {
        var currentTrace = Activity.Current;
        var traceId = currentTrace?.TraceId.ToString();
        return new TimeLogger(operationName, _serviceName, _appVersion, tags, traceId, _logger);
    }

    public async Task LogCustomAsync(LogResult logResult)
    {
        var currentTrace = Activity.Current;
        var traceId = currentTrace?.TraceId.ToString();
        var spanId = currentTrace?.SpanId.ToString();

        // Type fills both the category and the type fields, with "custom" used for both when it is
        // null. A null ElapsedMilliseconds becomes 0, so an EventDuration field is always present.
        var scopeItems = LoggingScopeBuilder.Build(
            action: logResult.OperationName,
            category: logResult.Type ?? "custom",
            type: logResult.Type ?? "custom",
            serviceName: _serviceName,
            serviceVersion: _appVersion,
            logLevel: logResult.LogLevel,
            exception: logResult.Exception,
            duration: Convert.ToInt64(logResult.ElapsedMilliseconds ?? 0),
            traceId: traceId,
            spanId: spanId,
            tags: logResult.Tags,
            additionalData: logResult.AdditionalData);

        // Any exception thrown while opening the scope or logging is caught and written to the
        // console instead of reaching the caller.
        try
        {
            using (_logger.BeginScope(scopeItems))
            {
                // Optionally emit a text log with scope
                if (logResult.Exception != null)
                {
                    _logger.Log(logResult.LogLevel, logResult.Exception, "Error {OperationName}", logResult.OperationName);
                }
                else
                {
                    _logger.Log(logResult.LogLevel, "{OperationName}", logResult.OperationName);
                }
            }

            // All work above runs synchronously, so the returned task has already completed.
            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            // Fail silently, but log failure to stdout in case it's visible
            Console.WriteLine("LogCustomAsync failed: " + ex.Message);

        }
    }
}
