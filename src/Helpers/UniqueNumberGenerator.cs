namespace obrono.lib.helpers.Helpers;

public class UniqueNumberGenerator
{
    private static long _counter = 0;

    public static long GenerateUniqueSequentialLong()
    {
        var counter = Interlocked.Increment(ref _counter);
        
        // The low 16 bits hold the counter, so ids made within one tick still differ, for up to
        // 65,536 calls.
        return Math.Abs((DateTime.UtcNow.Ticks << 16) | (counter & 0xFFFF));
    }
}
