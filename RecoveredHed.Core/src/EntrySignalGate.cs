/*
 * Decides whether a new pair may open and in which direction. The checks run in order: the slot,
 * mode and pause are tested first, then the cooldown, then commonCheck, so commonCheck and
 * directionCheck are only called once the cheaper checks have passed.
 */
using System;

namespace RecoveredHed.Core;

public static class EntrySignalGate
{
    public static int? TryGetDirection(bool slotOccupied, int mode, double remainingPause, bool cooldownEnabled,
        DateTime now, DateTime lastOpen, int cooldownSeconds, SpreadFields spread, double threshold,
        Func<bool> commonCheck, Func<int, bool> directionCheck)
    {
        if (slotOccupied || mode == 0 || remainingPause > 0) return null;
        // The comparison is inclusive, so when exactly cooldownSeconds have passed the entry is
        // still blocked.
        if (cooldownEnabled && (now - lastOpen).TotalSeconds <= cooldownSeconds) return null;
        if (!commonCheck()) return null;
        // Mode 1 allows both directions, 2 only direction 0 and 3 only direction 1. Direction 0 is
        // tried first and wins when both would qualify.
        if (mode is 1 or 2 && directionCheck(0) && spread.First > threshold) return 0;
        // Each spread side must be strictly above the threshold, so an equal value opens nothing.
        return mode is 1 or 3 && directionCheck(1) && spread.Second > threshold ? 1 : null;
    }
}
