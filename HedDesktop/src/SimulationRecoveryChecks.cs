/*
 * Runs end-to-end recovery scenarios against SimulationSession and throws on the first broken
 * expectation. Every session reads the same captured `now` through its clock delegate, so
 * advancing `now` between pumps is how retry backoff is stepped without real waiting. Each
 * scenario opens one pair at fixed quotes, injects close faults, and then calls CloseAsync and
 * PumpRecoveryAsync in turn. It asserts on HasPendingRecovery, PendingRecoveryCount and the pair
 * records. The scenarios cover a missing reply, a lost reply after execution, a host outage, a
 * failed one-leg rollback and exhausted retries.
 */
using RecoveredHed.Core;

namespace HedDesktop;

internal static class SimulationRecoveryChecks
{
    public static async Task RunAsync()
    {
        var now = new DateTime(2026, 11, 7, 20, 0, 0);
        // Exit modes 0 to 2 must all survive six unanswered close attempts; mode 2 passes false as
        // the first fault argument.
        foreach (var mode in new[] { 0, 1, 2 }) {
            var session = await OpenAsync(mode);
            session.InjectCloseFaults(
                mode != 2,
                Enumerable.Repeat(SimCloseFault.NoReply, 6).ToArray());
            var original = session.Pairs[0];
            await session.CloseAsync(original, false, null);
            Require(session.HasPendingRecovery && !session.Pairs[0].Closed, $"缺失回报未登记恢复 {mode}");

            int before = session.Pairs.Count;
            // While recovery is pending, a new open must be refused with a message and must leave
            // the pair count unchanged.
            Require((await session.OpenAsync(0, 0, .1, false)).Contains("禁止新开仓") && session.Pairs.Count == before, $"恢复期间重复开仓 {mode}");
            // Each pass moves the clock 35 seconds, so eight passes allow 280 seconds for the
            // queued close to converge.
            for (int pass = 0; pass < 8 && session.HasPendingRecovery; pass++) {
                now = now.AddSeconds(35);
                await session.PumpRecoveryAsync();
            }
            Require(!session.HasPendingRecovery && session.Pairs[0].Closed, $"恢复未收敛 {mode}");
            var closed = session.Pairs[0];
            session.UseQuotes(new QuoteFields(200, 201), new QuoteFields(300, 301), now, false);
            await session.CloseAsync(original, false, null);
            await session.PumpRecoveryAsync();
            // Records compare by value, so this proves that closing again at new quotes (200/300)
            // leaves the stored close unchanged and adds no pair.
            Require(session.Pairs[0] == closed && session.Pairs.Count == 1, $"重复平仓改写成交记录 {mode}");
        }

        var lost = await OpenAsync();
        lost.InjectCloseFaults(true, SimCloseFault.ExecutedWithoutReply);
        await lost.CloseAsync(lost.Pairs[0], false, null);
        // An order that executed but lost its reply must count as closed without entering the
        // recovery queue.
        Require(lost.Pairs[0].Closed && !lost.HasPendingRecovery, "已执行丢回报被重复排队");

        var offline = await OpenAsync();
        offline.HostAvailable = false;
        await offline.CloseAsync(offline.Pairs[0], false, null);
        var originalHedge = offline.Pairs[0].Hedge;
        await offline.PumpRecoveryAsync();
        Require(offline.PendingRecoveryCount == 1 && !offline.Pairs[0].Closed, "断线误报已平仓或任务重复");
        // A second pump at the same clock instant must return null, because the retry is still
        // inside its backoff.
        Require(await offline.PumpRecoveryAsync() == null, "断线重试未遵循退避");
        offline.HostAvailable = true;
        now = now.AddSeconds(3);
        await offline.PumpRecoveryAsync();
        // The hedge leg must be the identical record after reconnecting, so recovery may not
        // reprice the leg that had already closed.
        Require(!offline.HasPendingRecovery && offline.Pairs[0].Closed && offline.Pairs[0].Hedge == originalHedge, "重连恢复失败或改写另一腿成交价");

        var rollback = new SimulationSession(new DesktopSettings(), () => now, _ => Task.CompletedTask);
        rollback.UseQuotes(new QuoteFields(100, 100.2), new QuoteFields(101, 101.2), now, false);
        rollback.InjectCloseFaults(true, SimCloseFault.NoReply, SimCloseFault.AdapterError);
        await rollback.OpenAsync(0, 0, .1, true);
        // The true flag with NoReply then AdapterError leaves one orphan leg queued and no pair
        // recorded.
        Require(rollback.PendingRecoveryCount == 1 && rollback.Pairs.Count == 0, "单腿回滚失败未登记孤单");
        await rollback.PumpRecoveryAsync();
        Require(!rollback.HasPendingRecovery && rollback.Pairs.Count == 0, "单腿恢复未完成");

        var exhausted = await OpenAsync();
        exhausted.InjectCloseFaults(true, Enumerable.Repeat(SimCloseFault.NoReply, 400).ToArray());
        await exhausted.CloseAsync(exhausted.Pairs[0], false, null);
        for (int pass = 0; pass < 26; pass++) { now = now.AddSeconds(35); await exhausted.PumpRecoveryAsync(); }
        // After 26 passes (910 seconds) against 400 failures, the task must stay queued with the
        // pair still open instead of being dropped.
        Require(exhausted.PendingRecoveryCount == 1 && !exhausted.Pairs[0].Closed, "重试耗尽静默丢弃风险订单");

        // The default mode is 0; the pair opens against host 100/100.2 and hedge 101/101.2 at lot
        // size 0.1.
        async Task<SimulationSession> OpenAsync(int mode = 0)
        {
            var settings = new DesktopSettings { ExitMode = mode };
            var session = new SimulationSession(settings, () => now, _ => Task.CompletedTask);
            session.UseQuotes(new(100, 100.2), new(101, 101.2), now, false);
            await session.OpenAsync(0, 0, .1, false);
            return session;
        }
    }

    internal static void Require(bool ok, string message)
    {
        // The message prefix marks the failure as coming from these recovery checks.
        if (!ok) throw new InvalidOperationException($"恢复闭环: {message}");
    }
}

internal sealed record SimOrder(
    long Ticket,
    int Direction,
    double Lots,
    double OpenPrice,
    double? ClosePrice = null)
{
    public OrderPlatform Platform {get; init;}
    public string Symbol {get; init;} = "XAUUSD";
    /// <summary>
    /// The default is read from the wall clock when each record is created, not from the simulated
    /// `now`.
    /// </summary>
    public DateTime OpenedAt {get; init;} = DateTime.Now;
    public DateTime? ClosedAt {get; init;}
}

internal sealed record SimPair(SimOrder Host, SimOrder Hedge, double Difference)
{
    public string? LiveId {get; init;}
    /// <summary>
    /// A pair counts as closed only when both legs carry a close price; one closed leg leaves it
    /// open.
    /// </summary>
    public bool Closed => Host.ClosePrice.HasValue && Hedge.ClosePrice.HasValue;
    public string Symbol {get; init;} = "XAUUSD";
}
