/*
 * Tests EntrySignalGate.TryGetDirection one gate at a time, holding every other input at a passing
 * value.
 */
namespace RecoveredHed.Core.Tests;

public class EntrySignalGateTests
{
    static readonly DateTime Now = new(2024, 1, 1, 12, 0, 0);

    /// <summary>
    /// Defaults: slot free, no pause, last open 100 s ago against 60, limit 10, and both callbacks
    /// passing.
    /// </summary>
    static int? Direction(int mode, SpreadFields spread, bool occupied = false, double pause = 0,
        double sinceOpen = 100, bool common = true, Func<int, bool>? check = null)
        => EntrySignalGate.TryGetDirection(occupied, mode, pause, true, Now, Now.AddSeconds(-sinceOpen), 60,
            spread, 10, () => common, check ?? (_ => true));

    [Fact]
    public void BlockedWhenOccupiedDisabledPausedCoolingOrCommonCheckFails()
    {
        var both = new SpreadFields(11, 11);
        Assert.Equal(0, Direction(1, both));
        Assert.Null(Direction(1, both, occupied: true));
        Assert.Null(Direction(0, both));
        Assert.Null(Direction(1, both, pause: 1));
        // Exactly 60 s since the last open still blocks.
        Assert.Null(Direction(1, both, sinceOpen: 60));
        Assert.Null(Direction(1, both, common: false));
    }

    [Fact]
    public void ModeSelectsAllowedDirections()
    {
        // Mode 1 allows both directions, preferring 0; mode 2 allows only 0 and mode 3 only 1; a
        // field must exceed 10.
        Assert.Equal(0, Direction(2, new(11, 11)));
        Assert.Null(Direction(2, new(0, 11)));
        Assert.Equal(1, Direction(3, new(11, 11)));
        Assert.Null(Direction(3, new(11, 0)));
        Assert.Equal(1, Direction(1, new(10, 11)));
    }

    [Fact]
    public void DirectionCheckIsAskedPerDirection()
    {
        // The check callback is asked per direction, so refusing 0 yields 1.
        Assert.Equal(1, Direction(1, new(11, 11), check: d => d == 1));
        Assert.Null(Direction(1, new(11, 11), check: _ => false));
    }
}
