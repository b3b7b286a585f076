/*
 * Tests PairCloseScheduler with scripted legs that log each call and a delay that logs and
 * completes at once, unless a test supplies its own. Sequential modes close one leg after the
 * other with up to three tries, mode 0 races both legs against a deadline, and unknown modes do
 * nothing.
 */
namespace RecoveredHed.Core.Tests;

public class PairCloseSchedulerTests
{
    readonly List<string> log = [];

    // Each call returns the next result (the last repeats); an exception is thrown.
    Func<Task<string?>> Leg(string name, params object?[] results)
    {
        var index = 0;
        return () =>
        {
            log.Add(name);
            var result = results[Math.Min(index++, results.Length - 1)];
            // An Exception entry is thrown synchronously by the callback rather than returned as a
            // faulted task.
            return result is Exception error ? throw error : Task.FromResult((string?)result);
        };
    }

    Task<PairCloseResult<string>> Close(int mode, Func<Task<string?>> host, Func<Task<string?>> hedge, Func<int, Task>? delay = null)
        => PairCloseScheduler.CloseBothAsync(mode, host, hedge, () => log.Add("queue host"), () => log.Add("queue hedge"),
            delay ?? (d => { log.Add($"wait {d}"); return Task.CompletedTask; }), () => log.Add("timeout"),
            (isHost, e) => log.Add($"exhausted {(isHost ? "host" : "hedge")} {e.Message}"));

    [Fact]
    public async Task SequentialModesCloseInOrderRetryingNullResults()
    {
        // Mode 1 closes host first, retrying a null result after 100; mode 2 starts with the
        // hedge.
        Assert.Equal(new("H", "G", false), await Close(1, Leg("host", null, "H"), Leg("hedge", "G")));
        Assert.Equal(["host", "wait 100", "host", "hedge"], log);

        log.Clear();
        Assert.Equal(new("H", "G", false), await Close(2, Leg("host", "H"), Leg("hedge", "G")));
        Assert.Equal(["hedge", "host"], log);
    }

    [Fact]
    public async Task FirstLegThatNeverClosesQueuesTheOtherLeg()
    {
        // Three null tries with 100 waits fail the first leg, so the other leg is queued and the
        // queued flag is set without results.
        Assert.Equal(new(null, null, true), await Close(2, Leg("host", "H"), Leg("hedge", (object?)null)));
        Assert.Equal(["hedge", "wait 100", "hedge", "wait 100", "hedge", "queue host"], log);

        log.Clear();
        // A throw on the third try is reported with its message c before queuing.
        Assert.Equal(new(null, null, true), await Close(1, Leg("host", new Exception("a"), null, new Exception("c")), Leg("hedge", "G")));
        Assert.Equal(["host", "wait 100", "host", "wait 100", "host", "exhausted host c", "queue hedge"], log);
    }

    [Fact]
    public async Task ExhaustedErrorFiresOnlyWhenTheThirdAttemptThrew()
    {
        await Close(1, Leg("host", "H"), Leg("hedge", new Exception("a"), new Exception("b"), null));
        Assert.DoesNotContain(log, l => l.StartsWith("exhausted"));
    }

    [Fact]
    public async Task ModeZeroStartsBothAndCallsTimeoutOnlyWhenTheDeadlineWins()
    {
        TaskCompletionSource<string?> host = new(), hedge = new();
        var close = Close(0, () => { log.Add("host"); return host.Task; }, () => { log.Add("hedge"); return hedge.Task; });
        // Both legs start before the 5000 wait; because the delay completes at once, timeout runs,
        // yet the result still takes the legs' later values.
        Assert.Equal(["host", "hedge", "wait 5000", "timeout"], log);
        host.SetResult("H");
        hedge.SetResult(null);
        Assert.Equal(new("H", null, false), await close);

        log.Clear();
        // A delay that never completes lets the legs finish first, so timeout is skipped.
        Assert.Equal(new("H", "G", false), await Close(0, Leg("host", "H"), Leg("hedge", "G"), _ => new TaskCompletionSource<bool>().Task));
        Assert.DoesNotContain("timeout", log);
    }

    [Fact]
    public async Task UnknownModeClosesNothing()
    {
        Assert.Equal(new(null, null, false), await Close(3, Leg("host", "H"), Leg("hedge", "G")));
        Assert.Empty(log);
    }

    [Fact]
    public async Task SynchronousRetryPausesTwoHundredAndGivesUpAfterThreeThrows()
    {
        var result = await PairCloseScheduler.RetrySynchronousAsync<string>(() => { log.Add("close"); throw new InvalidOperationException(); },
            d => { log.Add($"wait {d}"); return Task.CompletedTask; });
        // Three throws with 200 waits between them yield null.
        Assert.Null(result);
        Assert.Equal(["close", "wait 200", "close", "wait 200", "close"], log);
    }
}
