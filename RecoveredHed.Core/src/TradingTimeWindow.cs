/*
 * Checks whether now falls strictly between a daily start and end time.
 */
namespace RecoveredHed.Core;

public static class TradingTimeWindow
{
    public static bool Contains(TimeSpan start, TimeSpan end, DateTime now)
    {
        var day = TimeSpan.FromDays(1);
        if (start < TimeSpan.Zero || end < TimeSpan.Zero || start >= day || end >= day)
            throw new ArgumentOutOfRangeException(nameof(start), "Time window must be within one day");
        // A start and end of zero mean the window is always open.
        if (start == TimeSpan.Zero && end == TimeSpan.Zero) return true;
        var lower = now.Date.AddHours(start.Hours).AddMinutes(start.Minutes).AddSeconds(start.Seconds);
        var upper = now.Date.AddHours(end.Hours).AddMinutes(end.Minutes).AddSeconds(end.Seconds);
        // When start >= end the window crosses midnight. For 22:00 to 02:00 at 01:00, lower moves
        // to yesterday 22:00, and at 23:00, upper moves to tomorrow 02:00.
        if (start >= end)
        {
            if (now < lower) lower = lower.AddDays(-1);
            else if (now > upper) upper = upper.AddDays(1);
        }
        return now > lower && now < upper;
    }
}
