using Microsoft.Extensions.Logging;

namespace obrono.lib.helpers.Models.Log;

/// <summary>
/// One custom log record: what LogCustomAsync writes and what the log API receives as a document.
/// StartTime and EndTime are round-trip ("o") UTC stamps.
/// </summary>
public class LogResult
{
    public string OperationName { get; set; }
    public string? Type { get; set; }
    public LogLevel LogLevel { get; set; }
    public Exception? Exception { get; set; }
    public string[]? Tags { get; set; }
    public object? AdditionalData { get; set; }
    public string? StartTime { get; set; }
    public string? EndTime { get; set; }
    public double? ElapsedMilliseconds { get; set; }
    public string? AppVersion { get; set; }
}
