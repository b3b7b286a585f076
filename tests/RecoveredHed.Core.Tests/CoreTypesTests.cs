namespace RecoveredHed.Core.Tests;

public class CoreTypesTests
{
    static QuoteHistorySample Sample(double first, double second, double hostWidth = 0, double hedgeWidth = 0)
        => new(new(1, 1 + hostWidth), new(1, 1 + hedgeWidth), new(first, second));

    static readonly Func<int, Task> NoDelay = _ => Task.CompletedTask;

    // QuoteHistoryRules

    [Fact]
    public void SpreadValidChecksEachSideOnlyWithAPositiveLimit()
    {
        Assert.True(QuoteHistoryRules.IsSpreadValid([], 1, 1));
        Assert.False(QuoteHistoryRules.IsSpreadValid([Sample(0, 0, hostWidth: 2)], 1, 5));
        Assert.True(QuoteHistoryRules.IsSpreadValid([Sample(0, 0, hostWidth: 2)], 0, 5));
        Assert.False(QuoteHistoryRules.IsSpreadValid([Sample(0, 0, hedgeWidth: 2)], 5, 1));
        Assert.True(QuoteHistoryRules.IsSpreadValid([Sample(0, 0, 1, 1)], 1, 1));
    }

    [Fact]
    public void FluctuateFailsOnEmptyOrNullSamples()
    {
        Assert.False(QuoteHistoryRules.IsFluctuate([], 1, null, null));
        Assert.False(QuoteHistoryRules.IsFluctuate([], 0, null, null));
        Assert.False(QuoteHistoryRules.IsFluctuate([Sample(0, 0), null!], 1, null, null));
    }

    [Fact]
    public void FluctuateToleratesAJumpOnEitherSideOnlyWhenTheLaterSampleIsAccepted()
    {
        Assert.True(QuoteHistoryRules.IsFluctuate([Sample(0, 0), Sample(1, -1)], 1, null, null));
        Assert.False(QuoteHistoryRules.IsFluctuate([Sample(0, 0), Sample(2, 0)], 1, null, null));
        Assert.False(QuoteHistoryRules.IsFluctuate([Sample(0, 0), Sample(0, 2)], 1, null, null));

        var jumped = Sample(2, 0);
        Assert.True(QuoteHistoryRules.IsFluctuate([Sample(0, 0), jumped], 1, s => s == jumped, null));
        Assert.False(QuoteHistoryRules.IsFluctuate([jumped, Sample(0, 0)], 1, s => s == jumped, null));
    }

    [Fact]
    public void FluctuateRejectsASampleRefusedByAllowSampleAndSkipsJumpsWithoutALimit()
    {
        Assert.False(QuoteHistoryRules.IsFluctuate([Sample(0, 0), Sample(0, 1)], 5, null, s => s.Spread.Second == 0));
        Assert.True(QuoteHistoryRules.IsFluctuate([Sample(0, 0), Sample(99, 99)], 0, null, null));
        Assert.False(QuoteHistoryRules.IsFluctuate([Sample(0, 0), Sample(99, 99)], 0, null, s => s.Spread.First == 0));
    }

    [Fact]
    public void EntryNeedsEverySampleAboveThresholdAndJumpsFiftyMore()
    {
        Assert.True(QuoteHistoryRules.EntryMatches([Sample(101, 0), Sample(102, 0)], 5, 0, 100));
        Assert.False(QuoteHistoryRules.EntryMatches([Sample(101, 0), Sample(100, 0)], 5, 0, 100));
        Assert.True(QuoteHistoryRules.EntryMatches([Sample(0, 101), Sample(0, 102)], 5, 1, 100));
        Assert.False(QuoteHistoryRules.EntryMatches([Sample(101, 101)], 5, 2, 100));
        // A jump of 50 is tolerated only at 151 and above.
        Assert.False(QuoteHistoryRules.EntryMatches([Sample(101, 0), Sample(150, 0)], 5, 0, 100));
        Assert.True(QuoteHistoryRules.EntryMatches([Sample(101, 0), Sample(151, 0)], 5, 0, 100));
    }

    [Fact]
    public void CalculatedSpreadPointChecksSwapTheSides()
    {
        Assert.True(QuoteHistoryRules.ProfitPointMatches(0, new(3, 8), 5));
        Assert.False(QuoteHistoryRules.ProfitPointMatches(0, new(8, 3), 5));
        Assert.True(QuoteHistoryRules.LossPointMatches(0, new(7, 1), 5));
        Assert.False(QuoteHistoryRules.LossPointMatches(0, new(1, 7), 5));
    }

    // RecoveryOrderFlow

    [Fact]
    public async Task ProbeWaits200MsAndLooksOnceMore()
    {
        var delays = new List<int>();
        var calls = 0;
        var found = await RecoveryOrderFlow.ProbeOpenedAsync(7, _ => ++calls == 2 ? "open" : null,
            d => { delays.Add(d); return Task.CompletedTask; });
        Assert.Equal("open", found);
        Assert.Equal([200], delays);

        delays.Clear();
        Assert.Equal("x", await RecoveryOrderFlow.ProbeOpenedAsync(7, _ => "x", d => { delays.Add(d); return Task.CompletedTask; }));
        Assert.Empty(delays);
    }

    [Fact]
    public async Task ForceCloseMakesFiveAsyncTriesThenClosesSynchronously()
    {
        var delays = new List<int>();
        var tries = 0;
        var result = await RecoveryOrderFlow.ForceCloseAsync(7, _ => "open", () => true,
            (_, _) => { tries++; return Task.FromResult<string?>(null); }, (_, _) => "sync", _ => "gone",
            d => { delays.Add(d); return Task.CompletedTask; });
        Assert.Equal("sync", result);
        Assert.Equal(5, tries);
        Assert.Equal([1000, 1000, 1000, 1000], delays);
    }

    [Fact]
    public async Task ForceCloseStopsEarlyOnMissingTicketSuccessOrNoSending()
    {
        Assert.Null(await RecoveryOrderFlow.ForceCloseAsync(7, _ => null, () => true,
            (_, _) => Task.FromResult<string?>("async"), (_, _) => "sync", _ => "gone", NoDelay));
        Assert.Equal("async", await RecoveryOrderFlow.ForceCloseAsync(7, _ => "open", () => true,
            (_, _) => Task.FromResult<string?>("async"), (_, _) => "sync", _ => "gone", NoDelay));
        var lookups = 0;
        Assert.Equal("gone", await RecoveryOrderFlow.ForceCloseAsync(7, _ => ++lookups == 1 ? "open" : null, () => true,
            (_, _) => Task.FromResult<string?>(null), (_, _) => "sync", _ => "gone", NoDelay));
        Assert.Equal("sync", await RecoveryOrderFlow.ForceCloseAsync(7, _ => "open", () => false,
            (_, _) => throw new InvalidOperationException(), (_, _) => "sync", _ => "gone", NoDelay));
    }

    // RecoveryProcessor

    static Task<RecoveryResult<string>> Process(int attempts, Func<bool>? available = null, string? opened = "open",
        string? remaining = "open", string? closed = null, string? forced = null, List<int>? delays = null)
        => RecoveryProcessor.ProcessAsync(7, attempts, available ?? (() => true), _ => opened, _ => remaining,
            (_, _) => Task.FromResult(closed), _ => Task.FromResult(forced),
            d => { delays?.Add(d); return Task.CompletedTask; });

    [Fact]
    public async Task UnavailableRetriesWithoutCountingAnAttempt()
        => Assert.Equal(new RecoveryResult<string>(RecoveryOutcome.Retry, 4, 3), await Process(4, () => false));

    [Fact]
    public async Task MissingProbeRetriesTwiceThenExpires()
    {
        Assert.Equal(new RecoveryResult<string>(RecoveryOutcome.Retry, 1, 3), await Process(0, opened: null));
        Assert.Equal(new RecoveryResult<string>(RecoveryOutcome.Retry, 2, 6), await Process(1, opened: null));
        Assert.Equal(new RecoveryResult<string>(RecoveryOutcome.Expired, 3), await Process(2, opened: null));
    }

    [Fact]
    public async Task CloseRoundEndsOnSuccessOrOnTheTicketDisappearing()
    {
        Assert.Equal(new RecoveryResult<string>(RecoveryOutcome.Closed, 4, CloseResult: "closed"), await Process(4, closed: "closed"));
        Assert.Equal(new RecoveryResult<string>(RecoveryOutcome.ClosedDuringRecovery, 4), await Process(4, remaining: null));
    }

    [Fact]
    public async Task FailedRoundWaitsBetweenTenTriesAndRequeuesWithGrowingDelay()
    {
        var delays = new List<int>();
        Assert.Equal(new RecoveryResult<string>(RecoveryOutcome.Retry, 5, 10), await Process(4, delays: delays));
        Assert.Equal([200, 400, 600, 800, 1000, 1200, 1400, 1600, 1800], delays);
        Assert.Equal(new RecoveryResult<string>(RecoveryOutcome.Retry, 15, 30), await Process(14));
    }

    [Fact]
    public async Task LosingAvailabilityDuringTheRoundReportsUnavailable()
    {
        var checks = 0;
        Assert.Equal(new RecoveryResult<string>(RecoveryOutcome.Unavailable, 4), await Process(4, () => ++checks < 4));
    }

    [Fact]
    public async Task RoundTwentyForceClosesAndRoundTwentyFiveIsTerminal()
    {
        Assert.Equal(new RecoveryResult<string>(RecoveryOutcome.Closed, 20, CloseResult: "forced"), await Process(19, forced: "forced"));
        Assert.Equal(new RecoveryResult<string>(RecoveryOutcome.ForceCloseFailed, 24, 30), await Process(23));
        Assert.Equal(new RecoveryResult<string>(RecoveryOutcome.ExhaustedTerminalFailure, 25), await Process(24));
    }

    // RecoveryQueue

    static readonly DateTime Now = new(2024, 1, 1, 12, 0, 0);

    [Fact]
    public void QueueRefusesDuplicatesUntilPolled()
    {
        var queue = new RecoveryQueue<string>();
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
        Assert.Equal(RecoveryEnqueueResult.RetryQueueFull, queue.Enqueue(new(2, Now, "b"), true));
        Assert.Equal(1, queue.Poll(Now).Item!.Ticket);
        Assert.Equal(2, queue.Poll(Now).Item!.Ticket);
        Assert.Throws<ArgumentOutOfRangeException>(() => new RecoveryQueue<string>(-1));
    }

    [Fact]
    public void PollChecksOnlyTheHeadAndRotatesItWhenNotDue()
    {
        var queue = new RecoveryQueue<string>();
        Assert.Equal((null, 0), queue.Poll(Now));
        queue.Enqueue(new(1, Now.AddSeconds(5), "later"), false);
        queue.Enqueue(new(2, Now, "due"), false);
        Assert.Equal((null, 200), queue.Poll(Now));
        Assert.Equal("due", queue.Poll(Now).Item!.State);
        Assert.Equal((null, 200), queue.Poll(Now));
        Assert.Equal("later", queue.Poll(RecoveryRetryPolicy.NextRetryAt(Now, 5)).Item!.State);
    }
}
