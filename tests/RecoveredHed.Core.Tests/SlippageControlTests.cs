/*
 * Checks the run state that counts consecutive slippage rejections separately for the host side
 * and the other side and stops the run after too many.
 */
namespace RecoveredHed.Core.Tests;

public class SlippageControlTests
{
    static readonly SlippageRunState Running = new SlippageRunState().Start();

    [Fact]
    public void ThirdConsecutiveRejectionOnOneSideStopsTheRunUntilStart()
    {
        // The two sides count separately: two host rejections and one other-side rejection leave
        // it running.
        var state = Running.Record(host: true, allowed: false).Record(host: false, allowed: false).Record(host: true, allowed: false);
        Assert.Equal(new SlippageRunState(true, 2, 1), state);
        // The third consecutive host rejection stops the run.
        state = state.Record(host: true, allowed: false);
        // A later allowed check does not restart it.
        Assert.False(state.Record(host: true, allowed: true).IsRunning);
        // Start restores running with both counts at zero.
        Assert.Equal(Running, state.Start());
    }

    [Fact]
    public void AllowedCheckResetsOnlyItsSideAndStartKeepsARunningState()
    {
        // An allowed host check clears the host count only, so the other count stays at 2.
        var state = Running.Record(true, false).Record(true, false).Record(false, false).Record(false, false).Record(true, true);
        Assert.Equal(new SlippageRunState(true, 0, 2), state);
        // Start leaves a running state unchanged.
        Assert.Equal(state, state.Start());
    }
}
