/*
 * Checks whether the current time falls inside a trading window given as two HH:mm strings.
 */
using System;
using System.Globalization;
using RecoveredHed.Core;

namespace HedDesktop;

internal static class LocalTradingTimePolicy
{
    public static bool Allows(string start, string end, DateTime now, out string? error)
    {
        error = null;
        // Both strings must parse as hh:mm first; otherwise this returns false with error set.
        if (!TimeSpan.TryParseExact(start, @"hh\:mm", CultureInfo.InvariantCulture, out var s) ||
            !TimeSpan.TryParseExact(end, @"hh\:mm", CultureInfo.InvariantCulture, out var e))
        { error = "时间格式无效，请填写 HH:mm"; return false; }
        return TradingTimeWindow.Contains(s, e, now);
    }
}
