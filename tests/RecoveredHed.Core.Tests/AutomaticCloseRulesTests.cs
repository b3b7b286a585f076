namespace RecoveredHed.Core.Tests;

public class AutomaticCloseRulesTests
{
    static readonly QuoteFields Host = new(1, 2);
    static readonly QuoteFields Hedge = new(3, 4);

    static AutomaticCloseDecision Point(int direction, bool profit, bool loss, bool profitPasses = true, bool lossPasses = true)
        => AutomaticCloseRules.PointModel(direction, profit, loss, 2, 5, 9,
            (_, _) => profitPasses, (_, _) => lossPasses, Host, Hedge);

    [Fact]
    public void PointModelGivesProfitGateTheOffsetAndLossGateItsThreshold()
    {
        var seen = new List<(string, int, double)>();
        AutomaticCloseRules.PointModel(1, true, true, 2, 5, 9,
            (d, t) => { seen.Add(("profit", d, t)); return false; },
            (d, t) => { seen.Add(("loss", d, t)); return false; }, Host, Hedge);
        Assert.Equal([("profit", 1, 7d), ("loss", 1, 9d)], seen);
    }

    [Fact]
    public void PointModelPrefersProfitAndOrdersPricesByDirection()
    {
        Assert.Equal(new(AutomaticCloseReason.Profit, 2, 3), Point(0, true, true));
        Assert.Equal(new(AutomaticCloseReason.Profit, 4, 1), Point(1, true, true));
        // Loss keeps host then hedge for both directions.
        Assert.Equal(new(AutomaticCloseReason.Loss, 2, 3), Point(1, true, true, profitPasses: false));
        Assert.Equal(new(AutomaticCloseReason.Loss, 2, 3), Point(1, false, true));
    }

    [Fact]
    public void PointModelReturnsNoneForUnknownDirectionOrNothingPassing()
    {
        Assert.Equal(AutomaticCloseReason.None, Point(2, true, true).Reason);
        Assert.Equal(AutomaticCloseReason.None, Point(0, true, true, false, false).Reason);
        Assert.Equal(AutomaticCloseReason.None, Point(0, false, false).Reason);
    }

    [Fact]
    public void ShouldEvaluateNeedsAnEnabledRuleNoPauseAndHoldingTimePassed()
    {
        Assert.True(AutomaticCloseRules.ShouldEvaluate(false, true, 0, 11, 10));
        Assert.False(AutomaticCloseRules.ShouldEvaluate(false, false, 0, 11, 10));
        Assert.False(AutomaticCloseRules.ShouldEvaluate(true, true, 0.5, 11, 10));
        Assert.False(AutomaticCloseRules.ShouldEvaluate(true, true, 0, 10, 10));
    }

    [Fact]
    public void ProfitPointNeedsTheThresholdBetweenTheSpreadsEndsIncluded()
    {
        Assert.True(AutomaticCloseRules.ProfitPointMatches(0, new(8, 3), 5));
        Assert.True(AutomaticCloseRules.ProfitPointMatches(0, new(5, 5), 5));
        Assert.False(AutomaticCloseRules.ProfitPointMatches(0, new(3, 8), 5));
        Assert.True(AutomaticCloseRules.ProfitPointMatches(1, new(3, 8), 5));
        Assert.False(AutomaticCloseRules.ProfitPointMatches(2, new(8, 3), 5));
    }

    [Fact]
    public void LossPointReadsTheOppositeSpreadPerDirection()
    {
        Assert.True(AutomaticCloseRules.LossPointMatches(0, new(0, 5), 5));
        Assert.False(AutomaticCloseRules.LossPointMatches(0, new(9, 4), 5));
        Assert.True(AutomaticCloseRules.LossPointMatches(1, new(5, 0), 5));
        Assert.False(AutomaticCloseRules.LossPointMatches(2, new(9, 9), 5));
    }

    [Fact]
    public void ProfitModelClosesOnlyAboveThresholdAndThenSkipsLoss()
    {
        AutomaticCloseDecision Profit(int direction, double combined)
            => AutomaticCloseRules.ProfitModel(direction, true, true, true, combined, 10, 100, Host, Hedge);

        Assert.Equal(new(AutomaticCloseReason.Profit, 4, 1), Profit(1, 11));
        // Equal or NaN does not close, and the loss rule (100 > profit) is not consulted.
        Assert.Equal(AutomaticCloseReason.None, Profit(0, 10).Reason);
        Assert.Equal(AutomaticCloseReason.None, Profit(0, double.NaN).Reason);
    }

    [Fact]
    public void ProfitModelFallsToLossWhenProfitGateIsOff()
    {
        Assert.Equal(new(AutomaticCloseReason.Loss, 2, 3),
            AutomaticCloseRules.ProfitModel(1, true, true, false, -6, 10, -5, Host, Hedge));
        Assert.Equal(AutomaticCloseReason.None,
            AutomaticCloseRules.ProfitModel(1, true, true, false, -5, 10, -5, Host, Hedge).Reason);
        Assert.Equal(AutomaticCloseReason.None,
            AutomaticCloseRules.ProfitModel(3, true, true, false, -6, 10, -5, Host, Hedge).Reason);
    }
}
