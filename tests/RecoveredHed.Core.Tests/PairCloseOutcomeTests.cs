/*
 * Drives PairCloseOutcomeFlow.ProcessAsync with logging callbacks, recording string length as each
 * value, to pin the outcome of each combination of host and hedge reports and the order of set,
 * recover, enqueue, pause, save, notify and refresh.
 */
namespace RecoveredHed.Core.Tests;

public class PairCloseOutcomeTests
{
    readonly List<string> log = [];

    /// <summary>
    /// Only the hedge can be reported as still open; recovery returns the same value for either
    /// side.
    /// </summary>
    Task<PairCloseOutcomeResult<string>> Process(string? host, string? hedge, bool queued = false, string? recovered = null, bool hedgeOpen = false)
        => PairCloseOutcomeFlow.ProcessAsync(new PairCloseResult<string>(host, hedge, queued),
            v => v.Length,
            (side, value) => log.Add($"set {side} {value}"),
            side => { log.Add($"recover {side}"); return Task.FromResult(recovered); },
            side => log.Add($"enqueue {side}"),
            side => side == OrderEventSide.Hedge && hedgeOpen,
            ms => log.Add($"pause {ms}"),
            () => log.Add("save"), () => log.Add("notify"), () => log.Add("refresh"));

    [Fact]
    public async Task QueuedIsDeferredAndNoReportsOnlyPausesWhileASideIsOpen()
    {
        // Queued is deferred and no reports return NoReports, both without side effects until a
        // still-open hedge adds a 300 pause.
        Assert.Equal(new(PairCloseOutcome.Deferred, "h", null), await Process("h", null, queued: true));
        Assert.Equal(new(PairCloseOutcome.NoReports, null, null), await Process(null, null));
        Assert.Empty(log);
        await Process(null, null, hedgeOpen: true);
        Assert.Equal(["pause 300"], log);
    }

    [Fact]
    public async Task BothReportedRecordsBothValuesAndSavesOnce()
    {
        Assert.Equal(new(PairCloseOutcome.BothReported, "h", "gg"), await Process("h", "gg"));
        Assert.Equal(["set Host 1", "set Hedge 2", "save", "notify", "refresh"], log);
    }

    [Fact]
    public async Task MissingLegIsRecoveredAfterTheReportedValueIsSet()
    {
        Assert.Equal(new(PairCloseOutcome.RecoveredHost, "rec", "gg"), await Process(null, "gg", recovered: "rec"));
        // The reported hedge value 2 is set before recovery, whose result rec is set as host value
        // 3.
        Assert.Equal(["set Hedge 2", "recover Host", "set Host 3", "save", "notify", "refresh"], log);
        Assert.Equal(PairCloseOutcome.RecoveredHedge, (await Process("h", null, recovered: "rec")).Outcome);
    }

    [Fact]
    public async Task UnrecoveredLegIsQueuedWithAPause()
    {
        Assert.Equal(new(PairCloseOutcome.QueuedHedge, "h", null), await Process("h", null));
        // A failed recovery enqueues the side and pauses 300 before saving.
        Assert.Equal(["set Host 1", "recover Hedge", "enqueue Hedge", "pause 300", "save", "notify", "refresh"], log);
        Assert.Equal(PairCloseOutcome.QueuedHost, (await Process(null, "gg")).Outcome);
    }
}
