/*
 * Checks whether two tick timestamps lie within a given number of seconds of each other.
 */
namespace RecoveredHed.Core.Tests;

public class QuoteGateKernelTests
{
    [Fact]
    public void MissingTimestampFails()
    {
        // If either timestamp is missing, the check fails.
        Assert.False(QuoteGateKernel.IsQuotePairWithinSeconds(null, 1, 10));
        Assert.False(QuoteGateKernel.IsQuotePairWithinSeconds(1, null, 10));
    }

    [Fact]
    public void GapInTicksIsComparedToTheThresholdEitherWayIgnoringTheTwoHighBits()
    {
        // 25,000,000 ticks is 2.5 seconds, which is within 3 in either order, but over 2.
        Assert.True(QuoteGateKernel.IsQuotePairWithinSeconds(0, 25_000_000, 3));
        Assert.False(QuoteGateKernel.IsQuotePairWithinSeconds(25_000_000, 0, 2));
        // A gap of exactly 2 seconds passes, so the bound is inclusive.
        Assert.True(QuoteGateKernel.IsQuotePairWithinSeconds(0, 20_000_000, 2));
        // These values differ only in the two high bits, so their gap counts as zero.
        Assert.True(QuoteGateKernel.IsQuotePairWithinSeconds(0x4000_0000_0000_0000UL, 0x8000_0000_0000_0000UL, 0));
    }
}
