/*
 * Checks a capacity-bounded buffer: the capacity is passed on each append, the oldest items are
 * trimmed, and snapshots are independent copies.
 */
namespace RecoveredHed.Core.Tests;

public class QuoteBufferTests
{
    [Fact]
    public void AppendDropsTheOldestBeyondCapacity()
    {
        var buffer = new QuoteBuffer<int>();
        // Append returns false while nothing has to be dropped.
        Assert.False(buffer.Append(1, 2));
        Assert.False(buffer.Append(2, 2));
        // The third item overflows a capacity of 2, so the oldest item, 1, is dropped and Append
        // returns true.
        Assert.True(buffer.Append(3, 2));
        Assert.Equal([2, 3], buffer.Snapshot());
        // A smaller capacity trims several at once.
        Assert.True(buffer.Append(4, 1));
        Assert.Equal([4], buffer.Snapshot());
    }

    [Fact]
    public void ZeroCapacityKeepsNothingAndNegativeThrows()
    {
        var buffer = new QuoteBuffer<int>();
        // With capacity 0 even the new item is dropped, so Append reports a drop.
        Assert.True(buffer.Append(1, 0));
        Assert.Empty(buffer.Snapshot());
        Assert.Throws<ArgumentOutOfRangeException>(() => buffer.Append(1, -1));
    }

    [Fact]
    public void SnapshotIsACopy()
    {
        var buffer = new QuoteBuffer<int>();
        buffer.Append(1, 5);
        var snapshot = buffer.Snapshot();
        buffer.Append(2, 5);
        // The later append does not change the snapshot taken before it.
        Assert.Equal([1], snapshot);
    }
}
