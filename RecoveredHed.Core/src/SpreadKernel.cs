/*
 * Computes two cross spreads between host and hedge quotes, each a bid-side value minus the other
 * instrument's ask-side value, then optionally moves a fixed adjustment between them.
 */
namespace RecoveredHed.Core;

public readonly record struct QuoteFields(double Bid, double Ask);

public readonly record struct SpreadFields(double First, double Second);

public static class SpreadKernel
{
    public static SpreadFields Calculate(
        QuoteFields host,
        QuoteFields hedge,
        double hostMultiplier,
        double hedgeMultiplier,
        int hostUnits,
        int hedgeUnits,
        double adjustment)
    {
        // First is host bid times multiplier and units, minus hedge ask scaled the same way.
        var first = host.Bid * hostMultiplier * hostUnits
            - hedge.Ask * hedgeMultiplier * hedgeUnits;
        // Second mirrors first: hedge bid value minus host ask value.
        var second = hedge.Bid * hedgeMultiplier * hedgeUnits
            - hostUnits * (host.Ask * hostMultiplier);
        // Host (102, 101), hedge (99, 100), multipliers and units 1 give (2, -2); adjustment 0.5
        // gives (1.5, -1.5). The sum never changes, and a zero first counts as non-negative.
        if (adjustment == 0) return new(first, second);
        // The sign of first chooses which spread gains the adjustment and which loses it.
        return first < 0
            ? new(first + adjustment, second - adjustment)
            : new(first - adjustment, second + adjustment);
    }
}
