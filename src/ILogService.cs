/*
 * Contract for a logger typed by T. Information, warning and error entries each take an operation
 * name and optional tags, and overloads add arbitrary extra data or an exception.
 */
using obrono.lib.helpers.Models.Log;

public interface ILogService<T>
{
    void LogInformation(string operationName
    , string[] tags = null);

    void LogInformation(string operationName
    , object additionalData
    , string[] tags = null);

    void LogWarning(string operationName
    , string[] tags = null);

    void LogWarning(string operationName
    , object additionalData
    , string[] tags = null);

    void LogError(string operationName
    , object additionalData
    , string[] tags = null);

    void LogError(string operationName
    , string[] tags = null);

    void LogError(Exception ex, string operationName
    , string[] tags = null);

    void LogError(Exception ex, string operationName
    , object additionalData
    , string[] tags = null);

    /// <summary>
    /// Returns an IDisposable, so a caller can wrap the timed operation in a using block.
    /// </summary>
    IDisposable MeasureTime(string operationName, params string[] tags);

    /// <summary>
    /// Takes a prebuilt LogResult and is the only asynchronous member of this contract.
    /// </summary>
    Task LogCustomAsync(LogResult logResult);
}
