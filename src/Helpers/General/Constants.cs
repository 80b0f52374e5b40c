/*
 * Holds a shared string constant used as a time zone identifier key.
 */
namespace obrono.lib.helpers.Helpers.General;

public static class Constants
{
    public const string TIMEZONEID = "timezoneId";
}
