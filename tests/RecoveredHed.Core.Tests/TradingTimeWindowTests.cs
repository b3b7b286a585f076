/*
 * Checks whether a time of day lies inside a trading window. A start before the end gives a
 * same-day window, otherwise the window wraps past midnight. Bounds must fall within one day, and
 * two zero bounds mean always open.
 */
namespace RecoveredHed.Core.Tests;

public class TradingTimeWindowTests
{
    static readonly DateTime Day = new(2024, 3, 5);

    static bool Open(double start, double end, double at)
        => TradingTimeWindow.Contains(TimeSpan.FromHours(start), TimeSpan.FromHours(end), Day.AddHours(at));

    /// <summary>
    /// A negative bound or one of a full 24 hours is rejected.
    /// </summary>
    [Theory]
    [InlineData(-1, 6)]
    [InlineData(6, 24)]
    public void BoundsOutsideOneDayThrow(double start, double end)
        => Assert.Throws<ArgumentOutOfRangeException>(() => Open(start, end, 12));

    [Fact]
    public void SameDayWindowExcludesItsBoundsAndBothZeroIsAlwaysOpen()
    {
        // 9 and 17 are both closed, so both bounds are exclusive.
        Assert.Equal([false, true, false, false], new[] { 9, 12, 17, 20 }.Select(at => Open(9, 17, at)));
        Assert.True(Open(0, 0, 0));
        // Minutes of a bound count too: 9:30 to 17:00 is still closed at 9:15.
        Assert.False(Open(9.5, 17, 9.25));
    }

    [Fact]
    public void WindowWrapsMidnightWhenStartIsNotBeforeEnd()
    {
        // From 22 to 6, the window covers 23:00 and 05:00 but not noon.
        Assert.Equal([true, true, false], new[] { 23, 5, 12 }.Select(at => Open(22, 6, at)));
        // Equal non-zero bounds cover the whole day except that instant.
        Assert.Equal([true, true, false], new[] { 7, 9, 8 }.Select(at => Open(8, 8, at)));
    }
}
