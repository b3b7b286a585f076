/*
 * Exercises the core rule and retry helpers through inline fakes: QuoteHistoryRules on quote
 * samples, RecoveryOrderFlow and RecoveryProcessor with scripted lookups and a delay callback that
 * records waits instead of sleeping, and RecoveryQueue polled against a fixed instant. Each
 * assertion traces one input through a rule, so the expected numbers show the limits, attempt
 * counts and waits that the rules enforce.
 */
namespace RecoveredHed.Core.Tests;

public class CoreTypesTests
{
    /// <summary>
    /// Both quotes start at 1 and end at 1 plus their width, so hostWidth 2 gives a host gap of 2;
    /// first and second form the spread pair.
    /// </summary>
    static QuoteHistorySample S(double first, double second, double hostWidth = 0, double hedgeWidth = 0)
        => new(new(1, 1 + hostWidth), new(1, 1 + hedgeWidth), new(first, second));

    static readonly DateTime Now = new(2024, 1, 1, 12, 0, 0);

    // QuoteHistoryRules

    [Fact]
    public void SpreadValidChecksEachSideOnlyWithAPositiveLimit()
    {
        Assert.True(QuoteHistoryRules.IsSpreadValid([], 1, 1));
        // Host gap 2 fails limit 1, but a limit of 0 turns that side's check off; the hedge gap is
        // checked against its own limit in the same way.
        Assert.False(QuoteHistoryRules.IsSpreadValid([S(0, 0, hostWidth: 2)], 1, 5));
        Assert.True(QuoteHistoryRules.IsSpreadValid([S(0, 0, hostWidth: 2)], 0, 5));
        Assert.False(QuoteHistoryRules.IsSpreadValid([S(0, 0, hedgeWidth: 2)], 5, 1));
    }

    static bool Fluctuates(double limit, Func<QuoteHistorySample, bool>? jump, Func<QuoteHistorySample, bool>? sample,
        params QuoteHistorySample[] samples) => QuoteHistoryRules.IsFluctuate(samples, limit, jump, sample);

    [Fact]
    public void FluctuateFailsOnEmptyOrNullAndToleratesAJumpOnlyWhenTheLaterSampleIsAccepted()
    {
        // An empty history or a null sample fails.
        Assert.False(Fluctuates(1, null, null));
        Assert.False(Fluctuates(1, null, null, S(0, 0), null!));
        // From a zero sample, moves of 1 and −1 fit limit 1, while a move of 2 on either field
        // fails.
        Assert.True(Fluctuates(1, null, null, S(0, 0), S(1, -1)));
        Assert.False(Fluctuates(1, null, null, S(0, 0), S(2, 0)));
        Assert.False(Fluctuates(1, null, null, S(0, 0), S(0, 2)));
        var jumped = S(2, 0);
        // The jump predicate forgives an oversized move only when it accepts the later sample of
        // the pair.
        Assert.True(Fluctuates(1, s => s == jumped, null, S(0, 0), jumped));
        Assert.False(Fluctuates(1, s => s == jumped, null, jumped, S(0, 0)));
    }

    [Fact]
    public void FluctuateAppliesAllowSampleAndSkipsJumpsWithoutALimit()
    {
        Assert.False(Fluctuates(5, null, s => s.Spread.Second == 0, S(0, 0), S(0, 1)));
        // Limit 0 skips the size check, yet an empty history still fails and the allow-sample
        // predicate still applies.
        Assert.True(Fluctuates(0, null, null, S(0, 0), S(99, 99)));
        Assert.False(Fluctuates(0, null, null));
        Assert.False(Fluctuates(0, null, s => s.Spread.First == 0, S(0, 0), S(99, 99)));
    }

    static bool Entry(int direction, params QuoteHistorySample[] samples) => QuoteHistoryRules.EntryMatches(samples, 5, direction, 100);

    [Fact]
    public void EntryNeedsEverySampleAboveThresholdAndJumpsFiftyMore()
    {
        // Direction 0 reads the first field and 1 the second; each sample must be above 100, so
        // exactly 100 fails, and direction 2 does not match here.
        Assert.True(Entry(0, S(101, 0), S(102, 0)));
        Assert.False(Entry(0, S(101, 0), S(100, 0)));
        Assert.True(Entry(1, S(0, 101)));
        Assert.False(Entry(2, S(101, 101)));
        // After 101, a second sample of 150 fails while 102 and 151 pass.
        Assert.False(Entry(0, S(101, 0), S(150, 0)));
        Assert.True(Entry(0, S(101, 0), S(151, 0)));
    }

    [Fact]
    public void CalculatedSpreadPointChecksSwapTheSides()
    {
        Assert.True(QuoteHistoryRules.ProfitPointMatches(0, new(3, 8), 5));
        Assert.True(QuoteHistoryRules.LossPointMatches(0, new(7, 1), 5));
    }

    // RecoveryOrderFlow

    [Fact]
    public async Task ProbeLooksAgainOnlyAfterAMissAndA200MsWait()
    {
        var delays = new List<int>();
        var calls = 0;
        Func<int, Task> delay = d => { delays.Add(d); return Task.CompletedTask; };
        // One miss gives one 200 wait before the second lookup; an immediate hit adds no wait.
        Assert.Equal("open", await RecoveryOrderFlow.ProbeOpenedAsync(7, _ => ++calls == 2 ? "open" : null, delay));
        Assert.Equal("x", await RecoveryOrderFlow.ProbeOpenedAsync(7, _ => "x", delay));
        Assert.Equal([200], delays);
    }

    /// <summary>
    /// Ticket 7 throughout; the synchronous close returns sync, the ticket-gone callback returns
    /// gone, and waits are only recorded.
    /// </summary>
    static Task<string?> ForceClose(Func<long, string?> lookup, bool canSend, Func<string?> tryAsync, List<int>? delays = null)
        => RecoveryOrderFlow.ForceCloseAsync(7, lookup, () => canSend, (_, _) => Task.FromResult(tryAsync()),
            (_, _) => "sync", _ => "gone", d => { delays?.Add(d); return Task.CompletedTask; });

    [Fact]
    public async Task ForceCloseMakesFiveAsyncTriesThenClosesSynchronouslyUnlessTheTicketGoes()
    {
        var delays = new List<int>();
        var tries = 0;
        // Five null async tries with four 1000 waits between them fall through to the synchronous
        // close.
        Assert.Equal("sync", await ForceClose(_ => "open", true, () => { tries++; return null; }, delays));
        Assert.Equal((5, 4), (tries, delays.Count(d => d == 1000)));
        // With sending disallowed the result is the synchronous close, although the async callback
        // would throw.
        Assert.Equal("sync", await ForceClose(_ => "open", false, () => throw new InvalidOperationException()));
        // A ticket missing before any try yields null; a ticket gone after a failed try yields the
        // gone result instead of the synchronous close.
        Assert.Null(await ForceClose(_ => null, true, () => "async"));
        Assert.Equal("async", await ForceClose(_ => "open", true, () => "async"));
        var lookups = 0;
        Assert.Equal("gone", await ForceClose(_ => ++lookups == 1 ? "open" : null, true, () => null));
    }

    // RecoveryProcessor

    static Task<RecoveryResult<string>> Process(int attempts, Func<bool>? available = null, string? opened = "open",
        string? remaining = "open", string? closed = null, string? forced = null, List<int>? delays = null)
        => RecoveryProcessor.ProcessAsync(7, attempts, available ?? (() => true), _ => opened, _ => remaining,
            (_, _) => Task.FromResult(closed), _ => Task.FromResult(forced),
            d => { delays?.Add(d); return Task.CompletedTask; });

    static RecoveryResult<string> R(RecoveryOutcome outcome, int attempts, int? retryAfter = null, string? result = null)
        => new(outcome, attempts, retryAfter, result);

    [Fact]
    public async Task UnavailableRetriesWithoutCountingAnAttempt()
        => Assert.Equal(R(RecoveryOutcome.Retry, 4, 3), await Process(4, () => false));

    [Fact]
    public async Task MissingProbeRetriesTwiceThenExpires()
    {
        // A missing probe retries after 3 and then 6; the third attempt expires with no retry
        // delay.
        Assert.Equal(R(RecoveryOutcome.Retry, 1, 3), await Process(0, opened: null));
        Assert.Equal(R(RecoveryOutcome.Retry, 2, 6), await Process(1, opened: null));
        Assert.Equal(R(RecoveryOutcome.Expired, 3), await Process(2, opened: null));
    }

    [Fact]
    public async Task CloseRoundEndsOnSuccessOnTheTicketDisappearingOrOnLostAvailability()
    {
        Assert.Equal(R(RecoveryOutcome.Closed, 4, result: "closed"), await Process(4, closed: "closed"));
        Assert.Equal(R(RecoveryOutcome.ClosedDuringRecovery, 4), await Process(4, remaining: null));
        var checks = 0;
        // Availability drops on the fourth check, ending the round as Unavailable.
        Assert.Equal(R(RecoveryOutcome.Unavailable, 4), await Process(4, () => ++checks < 4));
    }

    [Fact]
    public async Task FailedRoundWaitsBetweenTenTriesAndRequeuesWithGrowingDelay()
    {
        var delays = new List<int>();
        // Ten failed tries with nine waits rising by 200 requeue attempt 5 after 10; attempt 15
        // requeues after 30.
        Assert.Equal(R(RecoveryOutcome.Retry, 5, 10), await Process(4, delays: delays));
        Assert.Equal([200, 400, 600, 800, 1000, 1200, 1400, 1600, 1800], delays);
        Assert.Equal(R(RecoveryOutcome.Retry, 15, 30), await Process(14));
    }

    [Fact]
    public async Task RoundTwentyForceClosesAndRoundTwentyFiveIsTerminal()
    {
        // Attempt 20 force-closes; a failed force at 24 retries after 30, and 25 is terminal.
        Assert.Equal(R(RecoveryOutcome.Closed, 20, result: "forced"), await Process(19, forced: "forced"));
        Assert.Equal(R(RecoveryOutcome.ForceCloseFailed, 24, 30), await Process(23));
        Assert.Equal(R(RecoveryOutcome.ExhaustedTerminalFailure, 25), await Process(24));
    }

    // RecoveryQueue

    [Fact]
    public void QueueRefusesDuplicatesUntilPolled()
    {
        var queue = new RecoveryQueue<string>();
        // A queued ticket is a Duplicate even as a retry, and state a is kept until polled.
        Assert.Equal(RecoveryEnqueueResult.Enqueued, queue.Enqueue(new(7, Now, "a"), false));
        Assert.Equal(RecoveryEnqueueResult.Duplicate, queue.Enqueue(new(7, Now, "b"), true));
        Assert.Equal("a", queue.Poll(Now).Item!.State);
        Assert.Equal(RecoveryEnqueueResult.Enqueued, queue.Enqueue(new(7, Now, "c"), false));
    }

    [Fact]
    public void QueueAtCapacityRefusesNewItemsButAdmitsRetries()
    {
        var queue = new RecoveryQueue<string>(1);
        queue.Enqueue(new(1, Now, "a"), false);
        Assert.Equal(RecoveryEnqueueResult.AtCapacity, queue.Enqueue(new(2, Now, "b"), false));
        // With capacity 1, the retry reports RetryQueueFull yet is still admitted, since two polls
        // yield two items.
        Assert.Equal(RecoveryEnqueueResult.RetryQueueFull, queue.Enqueue(new(2, Now, "b"), true));
        Assert.Equal(2, new[] { queue.Poll(Now).Item, queue.Poll(Now).Item }.Count(i => i is not null));
        Assert.Throws<ArgumentOutOfRangeException>(() => new RecoveryQueue<string>(-1));
    }

    [Fact]
    public void PollChecksOnlyTheHeadAndRotatesItWhenNotDue()
    {
        var queue = new RecoveryQueue<string>();
        Assert.Equal((null, 0), queue.Poll(Now));
        queue.Enqueue(new(1, Now.AddSeconds(5), "later"), false);
        queue.Enqueue(new(2, Now, "due"), false);
        // Only the head is checked: a head that is not yet due yields no item and a 200 wait and
        // moves to the back.
        Assert.Equal((null, 200), queue.Poll(Now));
        Assert.Equal("due", queue.Poll(Now).Item!.State);
        Assert.Equal("later", queue.Poll(RecoveryRetryPolicy.NextRetryAt(Now, 5)).Item!.State);
    }
}
