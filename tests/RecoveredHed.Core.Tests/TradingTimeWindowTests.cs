namespace RecoveredHed.Core.Tests;

public class TradingTimeWindowTests
{
    static readonly DateTime Day = new(2024, 3, 5);
    static TimeSpan H(double hours) => TimeSpan.FromHours(hours);

    [Theory]
    [InlineData(-1, 6)]
    [InlineData(6, 24)]
    public void BoundsOutsideOneDayThrow(double start, double end)
        => Assert.Throws<ArgumentOutOfRangeException>(() => TradingTimeWindow.Contains(H(start), H(end), Day.AddHours(12)));

    [Fact]
    public void BothZeroIsAlwaysOpen() => Assert.True(TradingTimeWindow.Contains(TimeSpan.Zero, TimeSpan.Zero, Day));

    [Fact]
    public void SameDayWindowExcludesItsBounds()
    {
        Assert.True(TradingTimeWindow.Contains(H(9), H(17), Day.AddHours(12)));
        Assert.False(TradingTimeWindow.Contains(H(9), H(17), Day.AddHours(9)));
        Assert.False(TradingTimeWindow.Contains(H(9), H(17), Day.AddHours(17)));
        Assert.False(TradingTimeWindow.Contains(H(9), H(17), Day.AddHours(20)));
    }

    [Fact]
    public void WindowWrapsMidnightWhenStartIsNotBeforeEnd()
    {
        Assert.True(TradingTimeWindow.Contains(H(22), H(6), Day.AddHours(23)));
        Assert.True(TradingTimeWindow.Contains(H(22), H(6), Day.AddHours(5)));
        Assert.False(TradingTimeWindow.Contains(H(22), H(6), Day.AddHours(12)));
        // Equal non-zero bounds cover the whole day except that instant.
        Assert.True(TradingTimeWindow.Contains(H(8), H(8), Day.AddHours(7)));
        Assert.True(TradingTimeWindow.Contains(H(8), H(8), Day.AddHours(9)));
        Assert.False(TradingTimeWindow.Contains(H(8), H(8), Day.AddHours(8)));
    }

    [Fact]
    public void MinutesAndSecondsOfTheBoundsCount()
    {
        var start = new TimeSpan(9, 30, 15);
        Assert.False(TradingTimeWindow.Contains(start, H(17), Day.Add(new TimeSpan(9, 30, 10))));
        Assert.True(TradingTimeWindow.Contains(start, H(17), Day.Add(new TimeSpan(9, 30, 20))));
    }
}
