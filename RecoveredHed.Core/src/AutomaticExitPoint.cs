/*
 * Returns manual when disabled, otherwise the negated opening difference in point mode, or the
 * absolute difference times volume (e.g. -3 and 2 give 6).
 */
namespace RecoveredHed.Core;

public static class AutomaticExitPoint
{
    public static double Calculate(bool enabled, bool pointMode, double openingDifference,
        double volume, double manual) => !enabled ? manual
        : pointMode ? 0 - openingDifference : Math.Abs(openingDifference) * volume;
}
