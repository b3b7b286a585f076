/*
 * Checks PairSendScheduler.SendAsync with host and hedge senders that log the side they receive
 * and return scripted results.
 */
namespace RecoveredHed.Core.Tests;

public class PairSendSchedulerTests
{
    readonly List<string> sent = [];

    Task<(string? Host, string? Hedge)> Send(int mode, int direction, string? host = "host", string? hedge = "hedge")
        => PairSendScheduler.SendAsync<string>(mode, direction,
            side => { sent.Add($"host:{side}"); return Task.FromResult(host); },
            side => { sent.Add($"hedge:{side}"); return Task.FromResult(hedge); });

    [Fact]
    public async Task DirectionZeroSendsHostOnSideOneAndOtherDirectionsSwap()
    {
        // Direction 0 sends host on side 1 and hedge on 0; direction 5 swaps them.
        Assert.Equal(("host", "hedge"), await Send(1, 0));
        await Send(1, 5);
        Assert.Equal(["host:1", "hedge:0", "host:0", "hedge:1"], sent);
    }

    [Fact]
    public async Task ModeZeroStartsBothBeforeEitherCompletes()
    {
        var host = new TaskCompletionSource<string?>();
        var hedgeStarted = false;
        // Mode 0 starts the hedge while the host is still pending, and a null host result leaves
        // the hedge's intact.
        var send = PairSendScheduler.SendAsync(0, 0, _ => host.Task, _ => { hedgeStarted = true; return Task.FromResult<string?>("hedge"); });
        Assert.True(hedgeStarted);
        host.SetResult(null);
        Assert.Equal((null, "hedge"), await send);
    }

    [Fact]
    public async Task SequentialModesSkipTheSecondLegWhenTheFirstFails()
    {
        // Mode 1 sends host first and mode 2 hedge first; a null first result skips the second leg
        // and returns null for both.
        Assert.Equal((null, null), await Send(1, 0, host: null));
        Assert.Equal((null, null), await Send(2, 0, hedge: null));
        Assert.Equal(("host", "hedge"), await Send(2, 0));
        Assert.Equal(["host:1", "hedge:0", "hedge:0", "host:1"], sent);
    }

    [Fact]
    public async Task UnknownModeSendsNothing()
    {
        Assert.Equal((null, null), await Send(3, 0));
        Assert.Empty(sent);
    }
}
