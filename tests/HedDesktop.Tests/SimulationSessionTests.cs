/*
 * Opens a simulated pair under a fixed clock, makes six host closes go unanswered so the close
 * turns into a pending recovery, then takes the hedge account down and moves the clock 35 s on;
 * the recovery pump must still close the pair through the host account.
 */
namespace HedDesktop.Tests;

public class SimulationSessionTests
{
    [Fact]
    public async Task QueuedHostLegRecoversOnTheHostAccountWhileTheHedgeAccountIsDown()
    {
        var now = new DateTime(2026, 12, 14, 20, 0, 0);
        var session = new SimulationSession(new DesktopSettings(), () => now, _ => Task.CompletedTask);
        session.UseQuotes(new(100, 100.2), new(101, 101.2), now, false);
        await session.OpenAsync(0, 0, .1);
        session.InjectCloseFaults(true, Enumerable.Repeat(SimCloseFault.NoReply, 6).ToArray());
        await session.CloseAsync(session.Pairs[0]);
        Assert.True(session.HasPendingRecovery);

        session.HedgeAvailable = false;
        now = now.AddSeconds(35);
        Assert.StartsWith("模拟恢复平仓完成", await session.PumpRecoveryAsync());
        Assert.True(session.Pairs[0].Closed);
    }
}
