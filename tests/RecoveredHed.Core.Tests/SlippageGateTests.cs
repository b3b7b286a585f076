namespace RecoveredHed.Core.Tests;

public class SlippageGateTests
{
    static readonly DateTime Now = new(2024, 1, 1, 10, 0, 0);
    static readonly QuoteFields Quote = new(1.2000, 1.2040);

    [Fact]
    public void MissingPriceOrNonPositiveLimitOrPauseDisablesTheCheck()
    {
        Assert.True(SlippageGate.Check(Quote, null, 0, 0.0005, 5, Now).Allowed);
        Assert.True(SlippageGate.Check(Quote, 9, 0, 0, 5, Now).Allowed);
        Assert.True(SlippageGate.Check(Quote, 9, 0, 0.0005, 0, Now).Allowed);
    }

    [Fact]
    public void DirectionZeroMeasuresAgainstAt18AndPauses()
    {
        Assert.Equal(new SlippageDecision(false, Now.AddMinutes(5)), SlippageGate.Check(Quote, 1.2050, 0, 0.0005, 5, Now));
        Assert.Equal(new SlippageDecision(true, null), SlippageGate.Check(Quote, 1.2043, 0, 0.0005, 5, Now));
    }

    [Fact]
    public void DirectionOneMeasuresAgainstAt10()
    {
        Assert.True(SlippageGate.Check(Quote, 1.2003, 1, 0.0005, 5, Now).Allowed);
        Assert.False(SlippageGate.Check(Quote, 1.2040, 1, 0.0005, 5, Now).Allowed);
    }

    [Fact]
    public void UnknownDirectionPasses() => Assert.True(SlippageGate.Check(Quote, 99, 2, 0.0005, 5, Now).Allowed);
}
