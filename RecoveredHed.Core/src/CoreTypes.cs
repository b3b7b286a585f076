/*
 * Holds the decision rules for quote and spread histories and the retry logic that closes
 * positions identified by a ticket. QuoteHistoryRules checks windows of samples for bid-ask width
 * and for jumps between samples, and the entry checks add a threshold for one direction on top of
 * IsFluctuate. RecoveryProcessor.ProcessAsync runs one recovery pass through lookups, close calls
 * and delays supplied by the caller. It returns an outcome, the updated attempt count and a delay
 * taken from RecoveryRetryPolicy. RecoveryQueue keeps pending items, at most one per ticket, and
 * hands each out only once its NotBefore time has passed.
 */
namespace RecoveredHed.Core;

public sealed record QuoteHistorySample(QuoteFields Host, QuoteFields Hedge, SpreadFields Spread);

public static class QuoteHistoryRules
{
    /// <summary>
    /// Returns false at the first sample whose host or hedge ask-minus-bid width exceeds that
    /// side's limit. A limit of zero or below turns off the check for that side, and an empty
    /// sequence passes.
    /// </summary>
    public static bool IsSpreadValid(
        IEnumerable<QuoteHistorySample> samples,
        double hostLimit,
        double hedgeLimit)
    {
        foreach (var sample in samples)
        {
            if (hostLimit > 0 && Math.Abs(sample.Host.Ask - sample.Host.Bid) > hostLimit)
            {
                return false;
            }

            if (hedgeLimit > 0 && Math.Abs(sample.Hedge.Ask - sample.Hedge.Bid) > hedgeLimit)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Passes only a non-empty list in which every sample satisfies allowSample. Between
    /// consecutive samples, both spread components must move by at most limit, unless allowJump
    /// accepts the later sample. Example: with limit 5, First going from 10 to 20 moves by 10, so
    /// the result depends on allowJump.
    /// </summary>
    public static bool IsFluctuate(
        IReadOnlyList<QuoteHistorySample> samples,
        double limit,
        Func<QuoteHistorySample, bool>? allowJump,
        Func<QuoteHistorySample, bool>? allowSample)
    {
        if (limit <= 0)
        {
            // With no positive limit the jump check is skipped and only allowSample decides; an
            // empty list still fails.
            return samples.Count > 0 && (allowSample is null || samples.All(allowSample));
        }

        QuoteHistorySample? previous = null;
        foreach (var current in samples)
        {
            if (current is null)
            {
                return false;
            }

            if (previous is not null
                && (Math.Abs(previous.Spread.First - current.Spread.First) > limit
                    || Math.Abs(previous.Spread.Second - current.Spread.Second) > limit)
                && (allowJump is null || !allowJump(current)))
            {
                return false;
            }

            previous = current;
            if (allowSample is not null && !allowSample(current))
            {
                return false;
            }
        }

        return samples.Count > 0;
    }

    public static bool EntryMatches(
        IReadOnlyList<QuoteHistorySample> samples,
        double limit,
        int direction,
        double threshold)
    {
        // Only directions 0 and 1 are recognised, and any other value fails before a sample is
        // read.
        if (direction is not 0 and not 1)
        {
            return false;
        }

        // Both callbacks use the same threshold, but a sample that jumped must clear it by a
        // further 50.
        return IsFluctuate(
            samples,
            limit,
            allowJump: sample => sample is not null && EntrySampleMatches(direction, sample.Spread, threshold, exceptionalJump: true),
            allowSample: sample => sample is not null && EntrySampleMatches(direction, sample.Spread, threshold, exceptionalJump: false));
    }

    public static bool EntrySampleMatches(
        int direction,
        SpreadFields spread,
        double threshold,
        bool exceptionalJump)
    {
        // Example: with threshold 100 and direction 0, an ordinary sample needs First above 100
        // and a jump sample needs First above 150. Direction 1 tests Second instead.
        return direction switch
        {
            0 => spread.First > threshold + (exceptionalJump ? 50 : 0),
            1 => spread.Second > threshold + (exceptionalJump ? 50 : 0),
            _ => false,
        };
    }

    /// <summary>
    /// First and Second are swapped before delegating, so AutomaticCloseRules sees the calculated
    /// spread with its components reversed; LossPointMatches does the same.
    /// </summary>
    public static bool ProfitPointMatches(int direction, SpreadFields calculatedSpread, double threshold)
        => AutomaticCloseRules.ProfitPointMatches(direction, new SpreadFields(calculatedSpread.Second, calculatedSpread.First), threshold);

    public static bool LossPointMatches(int direction, SpreadFields calculatedSpread, double threshold)
        => AutomaticCloseRules.LossPointMatches(direction, new SpreadFields(calculatedSpread.Second, calculatedSpread.First), threshold);
}

public static class RecoveryOrderFlow
{
    /// <summary>
    /// Looks the ticket up, and if it is missing waits 200 ms and looks once more; that second
    /// result, null or not, is returned.
    /// </summary>
    public static async Task<T?> ProbeOpenedAsync<T>(
        long ticket,
        Func<long, T?> lookup,
        Func<int, Task> delay)
        where T : class
    {
        T? opened = lookup(ticket);
        if (opened is not null)
        {
            return opened;
        }

        await delay(200).ConfigureAwait(false);
        return lookup(ticket);
    }

    /// <summary>
    /// Returns null without sending anything if the ticket is not found. Otherwise it makes up to
    /// five asynchronous close attempts with 1000 ms pauses between them and stops early when
    /// canSend turns false. A ticket that disappears between attempts is reported through
    /// closedDuringRecovery.
    /// </summary>
    public static async Task<T?> ForceCloseAsync<T>(
        long ticket,
        Func<long, T?> lookup,
        Func<bool> canSend,
        Func<long, double, Task<T?>> closeAsync,
        Func<long, double, T> close,
        Func<long, T> closedDuringRecovery,
        Func<int, Task> delay)
        where T : class
    {
        if (lookup(ticket) is null)
        {
            return null;
        }

        for (int attempt = 0; attempt < 5 && canSend(); attempt++)
        {
            var result = await closeAsync(ticket, 0).ConfigureAwait(false);
            if (result is not null)
            {
                return result;
            }

            if (lookup(ticket) is null)
            {
                return closedDuringRecovery(ticket);
            }

            if (attempt < 4)
            {
                await delay(1000).ConfigureAwait(false);
            }
        }

        // Also reached when canSend is false from the start, so the synchronous close runs even if
        // no asynchronous attempt was made.
        return close(ticket, 0);
    }
}

/// <summary>
/// Retry and ForceCloseFailed come with a delay in seconds; Expired, ExhaustedTerminalFailure,
/// Unavailable and ClosedDuringRecovery carry none.
/// </summary>
public enum RecoveryOutcome
{
    Retry,
    Closed,
    ClosedDuringRecovery,
    Unavailable,
    Expired,
    ForceCloseFailed,
    ExhaustedTerminalFailure,
}

public enum RecoveryEnqueueResult
{
    Enqueued,
    RetryQueueFull,
    Duplicate,
    AtCapacity,
}

/// <summary>
/// AttemptCount is the count after this pass, to be passed back into the next ProcessAsync call.
/// </summary>
public sealed record RecoveryResult<T>(RecoveryOutcome Outcome, int AttemptCount, int? RetryAfterSeconds = null, T? CloseResult = null)
    where T : class;

public static class RecoveryProcessor
{
    public static async Task<RecoveryResult<T>> ProcessAsync<T>(
        long ticket,
        int attemptCount,
        Func<bool> isAvailable,
        Func<long, T?> lookupOpened,
        Func<long, T?> lookupRemaining,
        Func<long, double, Task<T?>> tryClose,
        Func<long, Task<T?>> forceClose,
        Func<int, Task> delay)
        where T : class
    {
        // Unavailability returns Retry after 3 seconds and leaves the attempt count unchanged.
        if (isAvailable is null || !isAvailable())
        {
            return new RecoveryResult<T>(RecoveryOutcome.Retry, attemptCount, RecoveryRetryPolicy.UnavailableDelaySeconds);
        }

        if (await RecoveryOrderFlow.ProbeOpenedAsync(ticket, lookupOpened, delay).ConfigureAwait(false) is null)
        {
            // A ticket not found after the probe counts as an attempt. It is retried after 3 and
            // then 6 seconds and expires on the third miss.
            attemptCount++;
            var missingDelay = RecoveryRetryPolicy.DelayAfterMissingProbe(attemptCount);
            return missingDelay is null
                ? new RecoveryResult<T>(RecoveryOutcome.Expired, attemptCount)
                : new RecoveryResult<T>(RecoveryOutcome.Retry, attemptCount, missingDelay);
        }

        // Makes up to ten close tries with pauses of 200, 400 up to 1800 ms, about nine seconds in
        // all. The loop ends early when availability drops.
        for (int index = 0; index < 10 && isAvailable(); index++)
        {
            var result = await tryClose(ticket, 0).ConfigureAwait(false);
            if (result is not null)
            {
                return new RecoveryResult<T>(RecoveryOutcome.Closed, attemptCount, CloseResult: result);
            }

            if (lookupRemaining(ticket) is null)
            {
                return new RecoveryResult<T>(RecoveryOutcome.ClosedDuringRecovery, attemptCount);
            }

            if (index < 9)
            {
                await delay((index + 1) * 200).ConfigureAwait(false);
            }
        }

        // Separates a loop that stopped because of lost availability from one that used all ten
        // tries.
        if (!isAvailable())
        {
            return new RecoveryResult<T>(RecoveryOutcome.Unavailable, attemptCount);
        }

        // A final lookup catches a position that disappeared after the last try.
        if (lookupRemaining(ticket) is null)
        {
            return new RecoveryResult<T>(RecoveryOutcome.ClosedDuringRecovery, attemptCount);
        }

        // Each pass that fails to close adds one. Passes up to 19 return Retry with RetryDelay,
        // and from 20 on a force close is tried.
        attemptCount++;
        if (!RecoveryRetryPolicy.ShouldForceClose(attemptCount))
        {
            return new RecoveryResult<T>(
                RecoveryOutcome.Retry,
                attemptCount,
                RecoveryRetryPolicy.RetryDelay(attemptCount));
        }

        if (await forceClose(ticket).ConfigureAwait(false) is { } fallbackResult)
        {
            return new RecoveryResult<T>(RecoveryOutcome.Closed, attemptCount, CloseResult: fallbackResult);
        }

        // Example: a failed force close at attempts 20 to 24 schedules another pass in 30 s; from
        // attempt 25 the ticket is given up.
        var fallbackDelay = RecoveryRetryPolicy.DelayAfterForceClose(attemptCount);
        return fallbackDelay is null
            ? new RecoveryResult<T>(RecoveryOutcome.ExhaustedTerminalFailure, attemptCount)
            : new RecoveryResult<T>(RecoveryOutcome.ForceCloseFailed, attemptCount, fallbackDelay);
    }
}

public sealed record RecoveryQueueItem<T>(long Ticket, DateTime NotBefore, T State);

/// <summary>
/// A FIFO queue guarded by one lock. The tickets set mirrors the queue so that a ticket is pending
/// at most once.
/// </summary>
public sealed class RecoveryQueue<T>
{
    private readonly int capacity;
    private readonly object sync = new();
    private readonly Queue<RecoveryQueueItem<T>> pending = new();
    private readonly HashSet<long> tickets = [];

    /// <summary>
    /// A capacity of zero is allowed and makes every non-retry enqueue fail; a negative capacity
    /// throws.
    /// </summary>
    public RecoveryQueue(int capacity = 1000)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(capacity);
        this.capacity = capacity;
    }

    public RecoveryEnqueueResult Enqueue(RecoveryQueueItem<T> item, bool retry)
    {
        lock (sync)
        {
            if (tickets.Contains(item.Ticket))
            {
                return RecoveryEnqueueResult.Duplicate;
            }

            // Capacity limits only new items, while retries are always accepted, so the queue can
            // grow past capacity.
            bool backlogged = pending.Count >= capacity;
            if (backlogged && !retry)
            {
                return RecoveryEnqueueResult.AtCapacity;
            }

            tickets.Add(item.Ticket);
            pending.Enqueue(item);
            return backlogged ? RecoveryEnqueueResult.RetryQueueFull : RecoveryEnqueueResult.Enqueued;
        }
    }

    /// <summary>
    /// Checks only the head. An item not yet due is moved to the back and the caller is told to
    /// wait 200 ms, so items rotate and a due item behind it waits for a later poll. An empty queue
    /// returns no item and a zero delay.
    /// </summary>
    public (RecoveryQueueItem<T>? Item, int DelayMilliseconds) Poll(DateTime now)
    {
        lock (sync)
        {
            if (!pending.TryDequeue(out var item))
            {
                return (null, 0);
            }

            if (item.NotBefore > now)
            {
                pending.Enqueue(item);
                return (null, 200);
            }

            // The ticket is released only when its item is handed out, after which the same ticket
            // can be enqueued again.
            tickets.Remove(item.Ticket);
            return (item, 0);
        }
    }
}

/// <summary>
/// All delays are in seconds. For example, RetryDelay(7) is 14, and RetryDelay of 15 or more is 30.
/// </summary>
public static class RecoveryRetryPolicy
{
    public const int UnavailableDelaySeconds = 3;

    /// <summary>
    /// Attempts 1 and 2 give 3 and 6 seconds; a higher attempt gives null, which ProcessAsync
    /// reports as Expired.
    /// </summary>
    public static int? DelayAfterMissingProbe(int attemptCount)
        => attemptCount <= 2 ? Math.Min(attemptCount * 3, 30) : null;

    public static bool ShouldForceClose(int attemptCount) => attemptCount >= 20;

    public static int? DelayAfterForceClose(int attemptCount)
        => attemptCount < 25 ? RetryDelay(attemptCount) : null;

    public static int RetryDelay(int attemptCount) => Math.Min(attemptCount * 2, 30);

    public static DateTime NextRetryAt(DateTime now, int delaySeconds) => now.AddSeconds(delaySeconds);
}

/// <summary>
/// Optional init properties left unset keep their defaults: zero, null, or default DateTime.
/// </summary>
public sealed record SendOrderRequest(
    string Symbol,
    int Kind,
    double Volume,
    double Price)
{
    public double FirstProtectionPrice { get; init; }

    public double SecondProtectionPrice { get; init; }

    public string? Comment { get; init; }

    public int Magic { get; init; }

    public DateTime Expiration { get; init; }
}
