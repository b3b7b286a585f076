namespace RecoveredHed.Core.Tests;

public class SlippageControlTests
{
    [Fact]
    public void ThirdConsecutiveRejectionOnOneSideStopsTheRun()
    {
        var state = new SlippageRunState().Start()
            .Record(host: true, allowed: false)
            .Record(host: false, allowed: false)
            .Record(host: true, allowed: false);
        Assert.True(state.IsRunning);
        Assert.Equal((2, 1), (state.HostFailures, state.HedgeFailures));

        state = state.Record(host: true, allowed: false);
        Assert.False(state.IsRunning);
        // Allowed checks afterwards do not restart it.
        Assert.False(state.Record(host: true, allowed: true).IsRunning);
    }

    [Fact]
    public void AllowedCheckResetsOnlyItsSide()
    {
        var state = new SlippageRunState().Start()
            .Record(true, false).Record(true, false)
            .Record(false, false).Record(false, false)
            .Record(true, true)
            .Record(true, false);
        Assert.True(state.IsRunning);
        Assert.Equal((1, 2), (state.HostFailures, state.HedgeFailures));
    }

    [Fact]
    public void StartRestartsOnlyAStoppedRun()
    {
        var running = new SlippageRunState().Start().Record(true, false);
        Assert.Equal(running, running.Start());

        var stopped = running.Record(true, false).Record(true, false);
        Assert.Equal(new SlippageRunState(true, 0, 0), stopped.Start());
    }
}
