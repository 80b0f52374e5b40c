namespace obrono.lib.helpers.Helpers;

public class UniqueNumberGenerator
{
    private static long _counter = 0;

    public static long GenerateUniqueSequentialLong()
    {
        var counter = Interlocked.Increment(ref _counter);
        
        // The high bits hold the time in whole milliseconds, which fits in a long beside the
        // counter until the year 4000 and beyond, so ids keep growing; the low 16 bits hold the
        // counter, so ids made within one millisecond still differ, for up to 65,536 calls.
        return Math.Abs(((DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond) << 16) | (counter & 0xFFFF));
    }
}
