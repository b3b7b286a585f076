/*
 * Checks the slippage gate, which compares a price with the quote for a direction and, past the
 * limit, rejects and sets a pause end that many minutes from now.
 */
namespace RecoveredHed.Core.Tests;

public class SlippageGateTests
{
    static readonly DateTime Now = new(2024, 1, 1, 10, 0, 0);

    static SlippageDecision Check(double? price, int direction, double limit = 0.0005, int pause = 5)
        => SlippageGate.Check(new QuoteFields(1.2000, 1.2040), price, direction, limit, pause, Now);

    [Fact]
    public void MissingPriceOrNonPositiveLimitOrPauseDisablesTheCheck()
    {
        // No price, a limit of 0 or a pause of 0 skips the check.
        Assert.True(Check(null, 0).Allowed);
        Assert.True(Check(9, 0, limit: 0).Allowed);
        Assert.True(Check(9, 0, pause: 0).Allowed);
    }

    [Fact]
    public void DirectionZeroMeasuresAgainstAskDirectionOneAgainstBid()
    {
        // 1.2050 is 0.0010 above the 1.2040 side, which is over the 0.0005 limit, so it is
        // rejected with a pause until now plus 5 minutes.
        Assert.Equal(new SlippageDecision(false, Now.AddMinutes(5)), Check(1.2050, 0));
        // A gap of 0.0003 gets no pause.
        Assert.Equal(new SlippageDecision(true, null), Check(1.2043, 0));
        Assert.True(Check(1.2003, 1).Allowed);
        // Against 1.2000 the gap is 0.0040, so it is rejected.
        Assert.False(Check(1.2040, 1).Allowed);
        // Any other direction is not checked.
        Assert.True(Check(99, 2).Allowed);
    }
}
