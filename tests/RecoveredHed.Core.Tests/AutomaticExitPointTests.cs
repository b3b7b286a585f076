/*
 * Calculate returns the manual point 9 when disabled, negates -3 to 3 in one mode, and otherwise
 * scales its magnitude by 2 to 6.
 */
namespace RecoveredHed.Core.Tests;

public class AutomaticExitPointTests
{
    [Fact]
    public void DisabledUsesManualPointModeNegatesOtherwiseScalesTheMagnitude()
    {
        Assert.Equal(9, AutomaticExitPoint.Calculate(false, true, -3, 2, 9));
        Assert.Equal(3, AutomaticExitPoint.Calculate(true, true, -3, 2, 9));
        Assert.Equal(6, AutomaticExitPoint.Calculate(true, false, -3, 2, 9));
    }
}
