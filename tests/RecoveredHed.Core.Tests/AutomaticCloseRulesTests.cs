/*
 * Pins down AutomaticCloseRules with fixed quotes, host (1, 2) and hedge (3, 4): the point model
 * gives the profit gate its threshold plus the offset and the loss gate its own threshold, profit
 * wins over loss, and the returned prices depend on direction and reason. Thresholds compare
 * strictly, NaN never closes, and directions other than 0 and 1 give None.
 */
namespace RecoveredHed.Core.Tests;

public class AutomaticCloseRulesTests
{
    static readonly QuoteFields Host = new(1, 2), Hedge = new(3, 4);

    /// <summary>
    /// Offset 2, profit threshold 5, loss threshold 9; the loss gate always passes.
    /// </summary>
    static AutomaticCloseDecision Point(int direction, bool profit, bool loss, bool profitPasses = true)
        => AutomaticCloseRules.PointModel(direction, profit, loss, 2, 5, 9, (_, _) => profitPasses, (_, _) => true, Host, Hedge);

    [Fact]
    public void PointModelGivesProfitGateTheOffsetAndLossGateItsThreshold()
    {
        var seen = new List<(int, double)>();
        AutomaticCloseRules.PointModel(1, true, true, 2, 5, 9, (d, t) => { seen.Add((d, t)); return false; },
            (d, t) => { seen.Add((d, t)); return false; }, Host, Hedge);
        // The profit gate sees 5 + 2 = 7 and the loss gate 9, in that order, both with direction
        // 1.
        Assert.Equal([(1, 7d), (1, 9d)], seen);
    }

    [Fact]
    public void PointModelPrefersProfitAndOrdersPricesByDirection()
    {
        // Direction 0 profit gives host's second field then hedge's first (2, 3); direction 1
        // gives hedge's second then host's first (4, 1).
        Assert.Equal(new(AutomaticCloseReason.Profit, 2, 3), Point(0, true, true));
        Assert.Equal(new(AutomaticCloseReason.Profit, 4, 1), Point(1, true, true));
        // Loss keeps host then hedge for both directions.
        Assert.Equal(new(AutomaticCloseReason.Loss, 2, 3), Point(1, true, true, profitPasses: false));
        Assert.Equal(AutomaticCloseReason.None, Point(0, false, false).Reason);
        Assert.Equal(AutomaticCloseReason.None, Point(2, true, true).Reason);
    }

    [Fact]
    public void ShouldEvaluateNeedsAnEnabledRuleNoPauseAndHoldingTimePassed()
    {
        Assert.True(AutomaticCloseRules.ShouldEvaluate(false, true, 0, 11, 10));
        Assert.False(AutomaticCloseRules.ShouldEvaluate(false, false, 0, 11, 10));
        Assert.False(AutomaticCloseRules.ShouldEvaluate(true, true, 0.5, 11, 10));
        // The fourth argument must exceed the fifth: 10 against 10 is refused.
        Assert.False(AutomaticCloseRules.ShouldEvaluate(true, true, 0, 10, 10));
    }

    [Fact]
    public void ProfitPointNeedsTheThresholdBetweenTheSpreadsAndLossPointReadsTheOppositeSpread()
    {
        // Direction 0 accepts (5, 5) against 5 but not (3, 8), while direction 1 accepts (3, 8);
        // the loss point reads the second field for direction 0 (5 passes, 4 fails) and the first
        // for direction 1.
        Assert.True(AutomaticCloseRules.ProfitPointMatches(0, new(5, 5), 5));
        Assert.False(AutomaticCloseRules.ProfitPointMatches(0, new(3, 8), 5));
        Assert.True(AutomaticCloseRules.ProfitPointMatches(1, new(3, 8), 5));
        Assert.False(AutomaticCloseRules.ProfitPointMatches(2, new(8, 3), 5));
        Assert.True(AutomaticCloseRules.LossPointMatches(0, new(0, 5), 5));
        Assert.False(AutomaticCloseRules.LossPointMatches(0, new(9, 4), 5));
        Assert.True(AutomaticCloseRules.LossPointMatches(1, new(5, 0), 5));
    }

    [Fact]
    public void ProfitModelClosesOnlyAboveThresholdAndThenSkipsLoss()
    {
        AutomaticCloseReason Reason(double combined) => AutomaticCloseRules.ProfitModel(0, true, true, true, combined, 10, 100, Host, Hedge).Reason;
        Assert.Equal(new(AutomaticCloseReason.Profit, 4, 1), AutomaticCloseRules.ProfitModel(1, true, true, true, 11, 10, 100, Host, Hedge));
        // Exactly 10 does not close, and with the profit gate on the loss branch is skipped even
        // with a loss threshold of 100.
        Assert.Equal(AutomaticCloseReason.None, Reason(10));
        Assert.Equal(AutomaticCloseReason.None, Reason(double.NaN));
    }

    [Fact]
    public void ProfitModelFallsToLossWhenProfitGateIsOff()
    {
        Assert.Equal(new(AutomaticCloseReason.Loss, 2, 3), AutomaticCloseRules.ProfitModel(1, true, true, false, -6, 10, -5, Host, Hedge));
        // With the profit gate off, -6 below -5 closes as a loss at host 2, hedge 3; exactly -5
        // does not, nor does direction 3.
        Assert.Equal(AutomaticCloseReason.None, AutomaticCloseRules.ProfitModel(1, true, true, false, -5, 10, -5, Host, Hedge).Reason);
        Assert.Equal(AutomaticCloseReason.None, AutomaticCloseRules.ProfitModel(3, true, true, false, -6, 10, -5, Host, Hedge).Reason);
    }
}
