/*
 * Keeps the most recent quotes up to a capacity, guarded by a lock, and drops the oldest on
 * overflow.
 */
namespace RecoveredHed.Core;

public sealed class QuoteBuffer<T>
{
    private readonly object sync = new();
    private readonly List<T> quotes = [];

    public bool Append(T quote, int capacity)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(capacity);
        lock (sync)
        {
            quotes.Add(quote);
            // Returns true when trimming happened; a capacity of 0 empties the buffer on every
            // append.
            var excess = quotes.Count - capacity;
            if (excess <= 0) return false;
            quotes.RemoveRange(0, excess);
            return true;
        }
    }

    public List<T> Snapshot()
    {
        lock (sync) return quotes.ToList();
    }
}
