namespace RecoveredHed.Core.Tests;

public class PairCloseSchedulerTests
{
    sealed class Run
    {
        public List<string> Log { get; } = [];
        public Func<Task<string?>> Leg(string name, params Func<string?>[] attempts)
        {
            var index = 0;
            return () =>
            {
                Log.Add(name);
                var attempt = attempts[Math.Min(index++, attempts.Length - 1)];
                return Task.FromResult(attempt());
            };
        }

        public Task<PairCloseResult<string>> Close(int mode, Func<Task<string?>> host, Func<Task<string?>> hedge)
            => PairCloseScheduler.CloseBothAsync(mode, host, hedge, () => Log.Add("queue host"), () => Log.Add("queue hedge"),
                d => { Log.Add($"wait {d}"); return Task.CompletedTask; }, () => Log.Add("timeout"),
                (isHost, e) => Log.Add($"exhausted {(isHost ? "host" : "hedge")} {e.Message}"));
    }

    static readonly Func<string?> Fail = () => null;
    static Func<string?> Throw(string message) => () => throw new InvalidOperationException(message);

    [Fact]
    public async Task ModeOneClosesHostThenHedgeRetryingNullResults()
    {
        var run = new Run();
        var result = await run.Close(1, run.Leg("host", Fail, () => "H"), run.Leg("hedge", () => "G"));
        Assert.Equal(new PairCloseResult<string>("H", "G", false), result);
        Assert.Equal(["host", "wait 100", "host", "hedge"], run.Log);
    }

    [Fact]
    public async Task ModeTwoClosesHedgeFirstAndQueuesHostWhenHedgeNeverCloses()
    {
        var run = new Run();
        Assert.Equal(new PairCloseResult<string>("H", "G", false),
            await run.Close(2, run.Leg("host", () => "H"), run.Leg("hedge", () => "G")));
        Assert.Equal(["hedge", "host"], run.Log);

        run = new Run();
        Assert.Equal(new PairCloseResult<string>(null, null, true),
            await run.Close(2, run.Leg("host", () => "H"), run.Leg("hedge", Fail)));
        Assert.Equal(["hedge", "wait 100", "hedge", "wait 100", "hedge", "queue host"], run.Log);
    }

    [Fact]
    public async Task ModeOneQueuesHedgeAndReportsOnlyAThirdThrow()
    {
        var run = new Run();
        Assert.Equal(new PairCloseResult<string>(null, null, true),
            await run.Close(1, run.Leg("host", Throw("a"), Fail, Throw("c")), run.Leg("hedge", () => "G")));
        Assert.Equal(["host", "wait 100", "host", "wait 100", "host", "exhausted host c", "queue hedge"], run.Log);

        run = new Run();
        await run.Close(1, run.Leg("host", () => "H"), run.Leg("hedge", Throw("a"), Throw("b"), Fail));
        Assert.DoesNotContain(run.Log, l => l.StartsWith("exhausted"));
    }

    [Fact]
    public async Task ModeZeroStartsBothAndCallsTimeoutWhenTheDeadlineWins()
    {
        var host = new TaskCompletionSource<string?>();
        var hedge = new TaskCompletionSource<string?>();
        var log = new List<string>();
        var close = PairCloseScheduler.CloseBothAsync(0, () => { log.Add("host"); return host.Task; },
            () => { log.Add("hedge"); return hedge.Task; }, () => { }, () => { },
            d => { log.Add($"wait {d}"); return Task.CompletedTask; }, () => log.Add("timeout"));
        Assert.Equal(["host", "hedge", "wait 5000", "timeout"], log);
        host.SetResult("H");
        hedge.SetResult(null);
        Assert.Equal(new PairCloseResult<string>("H", null, false), await close);
    }

    [Fact]
    public async Task ModeZeroSkipsTimeoutWhenALegFinishesFirstAndUnknownModeClosesNothing()
    {
        var run = new Run();
        var never = new TaskCompletionSource<bool>().Task;
        var result = await PairCloseScheduler.CloseBothAsync(0, run.Leg("host", () => "H"), run.Leg("hedge", () => "G"),
            () => { }, () => { }, _ => never, () => run.Log.Add("timeout"));
        Assert.Equal(new PairCloseResult<string>("H", "G", false), result);
        Assert.DoesNotContain("timeout", run.Log);

        run = new Run();
        Assert.Equal(new PairCloseResult<string>(null, null, false),
            await run.Close(3, run.Leg("host", () => "H"), run.Leg("hedge", () => "G")));
        Assert.Empty(run.Log);
    }

    [Fact]
    public async Task SynchronousRetryPausesTwoHundredAndGivesUpAfterThreeThrows()
    {
        var delays = new List<int>();
        var calls = 0;
        var result = await PairCloseScheduler.RetrySynchronousAsync<string>(() => { calls++; throw new InvalidOperationException(); },
            d => { delays.Add(d); return Task.CompletedTask; });
        Assert.Null(result);
        Assert.Equal(3, calls);
        Assert.Equal([200, 200], delays);
    }
}
