/*
 * Base class that hands its log service to the static LogHelper<T> on construction. It then
 * forwards each protected logging call to LogHelper<T>. Because LogHelper<T> holds one service per
 * T, building any subclass with the same T replaces the service all of them log through.
 */
using System;
using obrono.lib.helpers.Helpers.Logging;
using obrono.lib.helpers.Logging;

namespace obrono.lib.helpers.Helpers.General
{
    public abstract class LogBaseService<T>
    {
        /// <summary>
        /// Runs on every construction, so the most recently built instance's service wins for this
        /// T.
        /// </summary>
        protected LogBaseService(ILogService<T> logService)
        {
            LogHelper<T>.Configure(logService);
        }

        protected void LogInformation(string message, string[] tags = null)
        {
            LogHelper<T>.LogInformation(message, tags);
        }
        
        protected void LogInformation(string message, object additionalData, string[] tags = null)
        {
            LogHelper<T>.LogInformation(message, additionalData, tags);
        }

        protected void LogWarning(string message, string[] tags = null)
        {
            LogHelper<T>.LogWarning(message, tags);
        }
        
        protected void LogWarning(string message, object additionalData, string[] tags = null)
        {
            LogHelper<T>.LogWarning(message, additionalData, tags);
        }

        protected void LogError(string message, string[] tags = null)
        {
            LogHelper<T>.LogError(message, tags);
        }
        
        protected void LogError(Exception ex, string message, string[] tags = null)
        {
            LogHelper<T>.LogError(ex, message, tags);
        }
        
        protected void LogError(Exception ex, string message, object additionalData, string[] tags = null)
        {
            LogHelper<T>.LogError(ex, message, additionalData, tags);
        }

        /// <summary>
        /// LogHelper returns null when no service is configured, so callers must null-check before
        /// disposing.
        /// </summary>
        protected IDisposable MeasureTime(string operationName, params string[] tags)
        {
            return LogHelper<T>.MeasureTime(operationName, tags);
        }
    }
}
