/*
 * Checks how the profit-close threshold is derived from a configured value, an offset and an
 * interval-adjustment switch, and when a profit forecast passes the threshold gate.
 */
namespace RecoveredHed.Core.Tests;

public class ProfitClosePolicyTests
{
    [Theory]
    [InlineData(true, 15_000, 20)] // short interval, configured not above half the offset
    [InlineData(true, 30_000, 15)] // long interval: configured × 1.5
    [InlineData(false, 15_000, 50)]
    public void ThresholdFollowsTheIntervalRules(bool adjust, double interval, double expected)
        => Assert.Equal(expected, ProfitCloseThreshold.Calculate(2, 5, 40, adjust, interval));

    [Fact]
    public void ZeroConfiguredFallsBackToOffsetAndNegativeClampsToZero()
    {
        // A configured value of 0 gives back the offset of 40.
        Assert.Equal(40, ProfitCloseThreshold.Calculate(0, 5, 40, true, 30_000));
        // A negative result is clamped to 0.
        Assert.Equal(0, ProfitCloseThreshold.Calculate(1, 5, -40, false, 0));
    }

    [Fact]
    public void ForecastMustBeStrictlyAboveTheThresholdAfterFees()
    {
        // A fee of 2 fails and 1.5 passes, so a forecast that only equals the threshold is
        // rejected.
        Assert.False(ProfitForecastGate.Matches(0, 2, 10, _ => 7, _ => 5));
        Assert.True(ProfitForecastGate.Matches(0, 1.5, 10, _ => 7, _ => 5));
    }
}
