namespace RecoveredHed.Core.Tests;

public class QuoteGateKernelTests
{
    [Fact]
    public void MissingTimestampFails()
    {
        Assert.False(QuoteGateKernel.IsQuotePairWithinSeconds(null, 1, 10));
        Assert.False(QuoteGateKernel.IsQuotePairWithinSeconds(1, null, 10));
    }

    [Fact]
    public void GapInTicksIsComparedToTheThresholdEitherWay()
    {
        Assert.True(QuoteGateKernel.IsQuotePairWithinSeconds(25_000_000, 0, 3));
        Assert.True(QuoteGateKernel.IsQuotePairWithinSeconds(0, 25_000_000, 3));
        Assert.False(QuoteGateKernel.IsQuotePairWithinSeconds(0, 25_000_000, 2));
        Assert.True(QuoteGateKernel.IsQuotePairWithinSeconds(0, 20_000_000, 2));
    }

    [Fact]
    public void TheTwoHighBitsAreIgnored()
    {
        const ulong kindBits = 0xC000_0000_0000_0000UL;
        Assert.True(QuoteGateKernel.IsQuotePairWithinSeconds(kindBits | 10_000_000, 0, 1));
        Assert.True(QuoteGateKernel.IsQuotePairWithinSeconds(0x4000_0000_0000_0000UL, 0x8000_0000_0000_0000UL, 0));
    }
}
