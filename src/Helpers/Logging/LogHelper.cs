/*
 * Holds one log service per type argument in a static field and forwards each logging call to it.
 * Every call does nothing when Configure has not run yet.
 */
using obrono.lib.helpers.Logging;

namespace obrono.lib.helpers.Helpers.Logging;

public static class LogHelper<T>
    {
        /// <summary>
        /// Static fields are separate for each closed generic type, so LogHelper&lt;A&gt; and
        /// LogHelper&lt;B&gt; hold separate services. Within one T, the last Configure call
        /// replaces the earlier service.
        /// </summary>
        private static ILogService<T> _logService;

        public static void Configure(ILogService<T> logService)
        {
            _logService = logService;
        }

        public static void LogInformation(string message, string[] tags = null) 
            => _logService?.LogInformation(message, tags);
        public static void LogInformation(string message, object additionalData, string[] tags = null) 
            => _logService?.LogInformation(message, additionalData, tags);

        public static void LogWarning(string message, string[] tags = null) 
            => _logService?.LogWarning(message, tags);
        public static void LogWarning(string message, object additionalData, string[] tags = null) 
            => _logService?.LogWarning(message, additionalData, tags);

        public static void LogError(string message, string[] tags = null) 
            => _logService?.LogError(message, tags);
        public static void LogError(Exception ex, string message, string[] tags = null) 
            => _logService?.LogError(ex, message, tags);
        public static void LogError(Exception ex, string message, object additionalData, string[] tags = null) 
            => _logService?.LogError(ex, message, additionalData, tags);

        /// <summary>
        /// Yields null when unconfigured, so a using block or a Dispose call on the result needs a
        /// null check.
        /// </summary>
        public static IDisposable MeasureTime(string operationName, params string[] tags)
            => _logService?.MeasureTime(operationName, tags);
    }
