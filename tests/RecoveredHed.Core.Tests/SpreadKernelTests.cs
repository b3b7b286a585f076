/*
 * Checks the two-leg spread calculation, where each leg's factors apply to its own prices, and an
 * optional adjustment moves the pair toward zero while keeping their sum.
 */
namespace RecoveredHed.Core.Tests;

public class SpreadKernelTests
{
    [Fact]
    public void ZeroAdjustmentReturnsRawSpreadsWithEachFactorOnItsOwnLeg()
    {
        // first = 10×2×3 − 6×4×1 = 36, second = 5×4×1 − 3×(11×2) = −46
        var spread = SpreadKernel.Calculate(new(10, 11), new(5, 6), 2, 4, 3, 1, 0);

        Assert.Equal(new SpreadFields(36, -46), spread);
    }

    [Fact]
    public void AdjustmentMovesTowardZeroFromTheFirstSideAndKeepsTheSum()
    {
        // The raw spreads are 2 and −2. The first moves 0.5 toward zero and the second takes the
        // opposite 0.5.
        Assert.Equal(new SpreadFields(1.5, -1.5), SpreadKernel.Calculate(new(102, 101), new(99, 100), 1, 1, 1, 1, 0.5));
        // A zero first counts as non-negative.
        Assert.Equal(new SpreadFields(-0.5, -1.5), SpreadKernel.Calculate(new(100, 101), new(99, 100), 1, 1, 1, 1, 0.5));
        // A negative first gets the adjustment added.
        Assert.Equal(new SpreadFields(-1.5, -0.5), SpreadKernel.Calculate(new(100, 101), new(101, 102), 1, 1, 1, 1, 0.5));
    }
}
