/*
 * Checks whether the host and hedge quote timestamps lie within a given number of seconds of each
 * other.
 */
namespace RecoveredHed.Core;

public static class QuoteGateKernel
{
    private const ulong TimestampTicksMask = 0x3FFF_FFFF_FFFF_FFFFUL;

    public static bool IsQuotePairWithinSeconds(ulong? hostTimestamp, ulong? hedgeTimestamp, int thresholdSeconds)
    {
        if (hostTimestamp is null || hedgeTimestamp is null) return false;
        // The top two bits are cleared and the rest is read as 100 ns ticks, so timestamps
        // 15,000,000 ticks apart are 1.5 s apart and pass a threshold of 2 but not 1; a null
        // timestamp always fails.
        var host = (long)(hostTimestamp.Value & TimestampTicksMask);
        var hedge = (long)(hedgeTimestamp.Value & TimestampTicksMask);
        var elapsedSeconds = Math.Abs((host - hedge) / 10_000_000d);
        return thresholdSeconds >= elapsedSeconds;
    }
}
