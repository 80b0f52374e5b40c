/*
 * Resolves a time zone identifier to a TimeZoneInfo, falling back to UTC when the lookup fails,
 * and converts DateTime values from UTC into a given zone.
 */
using System;
using obrono.lib.helpers.Services;

namespace obrono.lib.helpers.Helpers.General {
    public static class TimeZoneHelper {
        public static TimeZoneInfo Resolve<T>( string timeZoneId, ILogService<T> logger ) {
            try {
                return TimeZoneInfo.FindSystemTimeZoneById( timeZoneId );
            } catch( TimeZoneNotFoundException ex ) {
                logger?.LogError( ex, "TimeZone '" + timeZoneId + "' not found. Defaulting to UTC." );
            } catch( InvalidTimeZoneException ex ) {
                logger?.LogError( ex, "Invalid TimeZone '" + timeZoneId + "'. Defaulting to UTC." );
            } catch( ArgumentException ex ) {
                logger?.LogError( ex, "Invalid TimeZone '" + timeZoneId + "'. Defaulting to UTC." );
            }

            // Reached only after one of the three lookup failures above. A null logger means the
            // fallback happens silently.
            return TimeZoneInfo.Utc;
        }

        public static DateTime FromUtc( DateTime value , TimeZoneInfo zone) {
            // Local values are shifted to UTC first. Utc and Unspecified values are taken as
            // already UTC, so 10:00 Unspecified with a UTC-3 zone yields 07:00.
            var utc = value.Kind == DateTimeKind.Local
                ? value.ToUniversalTime()
                : DateTime.SpecifyKind( value , DateTimeKind.Utc );

            return TimeZoneInfo.ConvertTimeFromUtc( utc , zone );
        }
    }
}
