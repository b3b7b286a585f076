namespace RecoveredHed.Core.Tests;

public class PairSendSchedulerTests
{
    sealed class Legs(string? host = "host", string? hedge = "hedge")
    {
        public List<string> Sent { get; } = [];
        public Task<string?> Host(int side) { Sent.Add($"host:{side}"); return Task.FromResult(host); }
        public Task<string?> Hedge(int side) { Sent.Add($"hedge:{side}"); return Task.FromResult(hedge); }
    }

    [Fact]
    public async Task DirectionZeroSendsHostOnSideOneAndOthersSwap()
    {
        var legs = new Legs();
        Assert.Equal(("host", "hedge"), await PairSendScheduler.SendAsync<string>(1, 0, legs.Host, legs.Hedge));
        Assert.Equal(["host:1", "hedge:0"], legs.Sent);

        legs = new Legs();
        await PairSendScheduler.SendAsync<string>(1, 5, legs.Host, legs.Hedge);
        Assert.Equal(["host:0", "hedge:1"], legs.Sent);
    }

    [Fact]
    public async Task ModeZeroStartsBothBeforeEitherCompletes()
    {
        var host = new TaskCompletionSource<string?>();
        var hedgeStarted = false;
        var send = PairSendScheduler.SendAsync(0, 0, _ => host.Task,
            _ => { hedgeStarted = true; return Task.FromResult<string?>("hedge"); });
        Assert.True(hedgeStarted);
        host.SetResult(null);
        Assert.Equal((null, "hedge"), await send);
    }

    [Fact]
    public async Task SequentialModesSkipTheSecondLegWhenTheFirstFails()
    {
        var legs = new Legs(host: null);
        Assert.Equal((null, null), await PairSendScheduler.SendAsync<string>(1, 0, legs.Host, legs.Hedge));
        Assert.Equal(["host:1"], legs.Sent);

        legs = new Legs(hedge: null);
        Assert.Equal((null, null), await PairSendScheduler.SendAsync<string>(2, 0, legs.Host, legs.Hedge));
        Assert.Equal(["hedge:0"], legs.Sent);

        legs = new Legs();
        Assert.Equal(("host", "hedge"), await PairSendScheduler.SendAsync<string>(2, 0, legs.Host, legs.Hedge));
        Assert.Equal(["hedge:0", "host:1"], legs.Sent);
    }

    [Fact]
    public async Task UnknownModeSendsNothing()
    {
        var legs = new Legs();
        Assert.Equal((null, null), await PairSendScheduler.SendAsync<string>(3, 0, legs.Host, legs.Hedge));
        Assert.Empty(legs.Sent);
    }
}
