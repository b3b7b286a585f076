/*
 * Decides whether an open hedge pair should close automatically and at which prices. The decision
 * comes from one of two models: a point model that calls caller-supplied gates with a threshold,
 * and a profit model that compares one combined profit figure. ProfitPointMatches and
 * LossPointMatches have the gate shape once a spread is captured, so they can serve as the point
 * model's gates. ShouldEvaluate is the separate timing check for whether either model is worth
 * running at all.
 */
namespace RecoveredHed.Core;

public sealed record AutomaticCloseDecision(AutomaticCloseReason Reason, double FirstPrice = 0, double SecondPrice = 0);

public static class AutomaticCloseRules
{
    /// <summary>
    /// Profit is tested before loss, so profit wins when both gates pass. Direction 0 returns
    /// host.Ask then hedge.Bid, and direction 1 swaps the two sides. A loss close keeps host then
    /// hedge for both directions.
    /// </summary>
    public static AutomaticCloseDecision PointModel(int direction, bool profitEnabled, bool lossEnabled,
        double configurationOffset, double slotThreshold, double lossThreshold,
        Func<int, double, bool> profitGate, Func<int, double, bool> lossGate,
        QuoteFields host, QuoteFields hedge)
    {
        // Any other direction returns None before either gate is called, so the gates only ever
        // see 0 or 1.
        if (direction is not (0 or 1))
            return new(AutomaticCloseReason.None);
        // The offset only shifts the profit threshold, e.g. slot 5 and offset -1 give 4, while the
        // loss gate receives lossThreshold unchanged.
        var threshold = slotThreshold + configurationOffset;
        if (profitEnabled && profitGate(direction, threshold))
            return direction == 0
                ? new(AutomaticCloseReason.Profit, host.Ask, hedge.Bid)
                : new(AutomaticCloseReason.Profit, hedge.Ask, host.Bid);
        if (lossEnabled && lossGate(direction, lossThreshold))
            return new(AutomaticCloseReason.Loss, host.Ask, hedge.Bid);
        return new(AutomaticCloseReason.None);
    }

    /// <summary>Configured common guards and timer only; no slot, plan pair, quote, broker or host-global writes.</summary>
    public static bool ShouldEvaluate(bool profitEnabled, bool lossEnabled, double remainingPause,
        double elapsedSeconds, int holdingSeconds) => (profitEnabled || lossEnabled) && !(remainingPause > 0)
        && elapsedSeconds > holdingSeconds;

    /// <summary>
    /// The threshold must lie between the two spread sides, inclusive at both ends: for direction
    /// 0, First 6 and Second 2 match a threshold of 4 but not 7.
    /// </summary>
    public static bool ProfitPointMatches(int direction, SpreadFields spread, double threshold) => direction switch
    {
        0 => spread.First >= threshold && threshold >= spread.Second,
        1 => spread.Second >= threshold && threshold >= spread.First,
        _ => false
    };

    /// <summary>
    /// A loss uses only one side of the spread, the side the profit test uses as its lower bound,
    /// and an equal value counts as a match.
    /// </summary>
    public static bool LossPointMatches(int direction, SpreadFields spread, double threshold) => direction switch
    {
        0 => spread.Second >= threshold,
        1 => spread.First >= threshold,
        _ => false
    };

    /// <summary>
    /// Once the profit check is enabled and its gate is open, the loss branch is skipped. A
    /// combined profit that misses the profit threshold then yields None even if it is also below
    /// the loss threshold.
    /// </summary>
    public static AutomaticCloseDecision ProfitModel(int direction, bool profitEnabled, bool lossEnabled,
        bool profitGate, double combinedProfit, double profitThreshold, double lossThreshold,
        QuoteFields host, QuoteFields hedge)
    {
        if (direction is not (0 or 1))
            return new(AutomaticCloseReason.None);
        if (profitEnabled && profitGate)
        {
            // The comparison is strict and negated, so a profit equal to the threshold, or a NaN
            // profit, returns None.
            if (!(combinedProfit > profitThreshold))
                return new(AutomaticCloseReason.None);
            return direction == 0
                ? new(AutomaticCloseReason.Profit, host.Ask, hedge.Bid)
                : new(AutomaticCloseReason.Profit, hedge.Ask, host.Bid);
        }
        // A loss needs the combined profit strictly below the threshold, e.g. a threshold of -50
        // and a profit of -60 give Loss.
        if (lossEnabled && lossThreshold > combinedProfit)
            return new(AutomaticCloseReason.Loss, host.Ask, hedge.Bid);
        return new(AutomaticCloseReason.None);
    }
}
