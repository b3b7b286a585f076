namespace RecoveredHed.Core.Tests;

public class PairCloseOutcomeTests
{
    sealed class Flow(string? recovered = null, bool hostOpen = false, bool hedgeOpen = false)
    {
        public List<string> Log { get; } = [];

        public Task<PairCloseOutcomeResult<string>> Process(string? host, string? hedge, bool queued = false)
            => PairCloseOutcomeFlow.ProcessAsync(new PairCloseResult<string>(host, hedge, queued),
                v => v.Length,
                (side, value) => Log.Add($"set {side} {value}"),
                side => { Log.Add($"recover {side}"); return Task.FromResult(recovered); },
                side => Log.Add($"enqueue {side}"),
                side => side == OrderEventSide.Host ? hostOpen : hedgeOpen,
                ms => Log.Add($"pause {ms}"),
                () => Log.Add("save"), () => Log.Add("notify"), () => Log.Add("refresh"));
    }

    [Fact]
    public async Task QueuedResultIsDeferredWithoutSideEffects()
    {
        var flow = new Flow();
        Assert.Equal(new PairCloseOutcomeResult<string>(PairCloseOutcome.Deferred, "h", null), await flow.Process("h", null, queued: true));
        Assert.Empty(flow.Log);
    }

    [Fact]
    public async Task NoReportsPausesOnlyWhileASideIsStillOpen()
    {
        var flow = new Flow(hedgeOpen: true);
        Assert.Equal(PairCloseOutcome.NoReports, (await flow.Process(null, null)).Outcome);
        Assert.Equal(["pause 300"], flow.Log);

        flow = new Flow();
        await flow.Process(null, null);
        Assert.Empty(flow.Log);
    }

    [Fact]
    public async Task BothReportedRecordsBothValuesAndSavesOnce()
    {
        var flow = new Flow();
        Assert.Equal(new PairCloseOutcomeResult<string>(PairCloseOutcome.BothReported, "h", "gg"), await flow.Process("h", "gg"));
        Assert.Equal(["set Host 1", "set Hedge 2", "save", "notify", "refresh"], flow.Log);
    }

    [Fact]
    public async Task MissingLegIsRecoveredOrQueued()
    {
        var flow = new Flow(recovered: "rec");
        Assert.Equal(new PairCloseOutcomeResult<string>(PairCloseOutcome.RecoveredHost, "rec", "gg"), await flow.Process(null, "gg"));
        Assert.Equal(["set Hedge 2", "recover Host", "set Host 3", "save", "notify", "refresh"], flow.Log);

        flow = new Flow();
        Assert.Equal(new PairCloseOutcomeResult<string>(PairCloseOutcome.QueuedHedge, "h", null), await flow.Process("h", null));
        Assert.Equal(["set Host 1", "recover Hedge", "enqueue Hedge", "pause 300", "save", "notify", "refresh"], flow.Log);
    }

    [Fact]
    public async Task OtherMissingLegOutcomes()
    {
        Assert.Equal(PairCloseOutcome.QueuedHost, (await new Flow().Process(null, "gg")).Outcome);
        Assert.Equal(PairCloseOutcome.RecoveredHedge, (await new Flow("rec").Process("h", null)).Outcome);
    }
}
