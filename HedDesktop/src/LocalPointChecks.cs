/*
 * Checks point-based exits by running the strategy against a SimulationSession whose clock is a
 * local variable advanced by hand. For each entry direction it opens a pair and narrows the price
 * gap. It then expects a fee of 60 per lot to block the point profit close and a fee of 1 to allow
 * it. A final case expects a loss-point move to trigger the point stop-loss. Any failed
 * expectation throws.
 */
using RecoveredHed.Core;

namespace HedDesktop;

internal static class LocalPointChecks
{
    public static async Task RunAsync()
    {
        // Direction 0 puts the host above the hedge with EntrySide 2; direction 1 swaps the quotes
        // and uses EntrySide 3.
        foreach (var direction in new[] { 0, 1 })
        {
            // Both lambdas capture this variable, so reassigning it moves the session and strategy
            // clocks together.
            var now = new DateTime(2026, 11, 8, 12, 0, 0);
            var settings = new DesktopSettings
            {
                PointsExit = true,
                DataFluctuation = 1M,
                HoldingSeconds = 0,
                EntryInterval = 0
            };
            settings.Slot.Volume = 0.01M;
            settings.Slot.EntrySide = direction == 0 ? 2 : 3;
            settings.Slot.EntryThreshold = 50M;
            settings.Slot.ProfitThreshold = 10M;
            settings.Slot.ProfitExit = true;
            var session = new SimulationSession(settings, () => now);
            var strategy = new LocalAutomaticStrategy(session, () => now);
            // The first tick sees a 1.00 gap between the two sides, which is expected to open one
            // pair.
            session.UseQuotes(
                direction == 0 ? new QuoteFields(101, 101.01) : new QuoteFields(100, 100.01),
                direction == 0 ? new QuoteFields(100, 100.01) : new QuoteFields(101, 101.01),
                now,
                false);
            await strategy.TickAsync(settings);
            Assert(session.Pairs.Count == 1, "双向进场失败");
            now = now.AddSeconds(1);
            // One second later the gap narrows to 0.5, moving the pair toward point profit.
            session.UseQuotes(
                direction == 0 ? new QuoteFields(100, 100.01) : new QuoteFields(100.5, 100.51),
                direction == 0 ? new QuoteFields(100.5, 100.51) : new QuoteFields(100, 100.01),
                now,
                false);
            var pair = session.Pairs[0];
            var profit = SimulationSession.Profit(pair.Host, session.HostQuote)
                + SimulationSession.Profit(pair.Hedge, session.HedgeQuote);
            // The money profit stays under 10, so a close here can only come from the point rule.
            Assert(profit < 10, "点位测试必须区别于盈利金额阈值");
            settings.UnitsPerLot = 1000M;
            // The same quotes are checked with fee 60, which must keep the pair open, and then fee
            // 1, which must close it.
            settings.FeePerLot = 60M;
            Assert(await strategy.TickAsync(settings) is null && !session.Pairs[0].Closed, "非零费用应叠加到点位盈利阈值，而非当作金额或乘以手数");
            settings.FeePerLot = 1M;
            Assert((await strategy.TickAsync(settings))?.Contains("点位盈利平仓") == true && session.Pairs[0].Closed, "点位条件不应被解释成盈亏金额");
        }

        var start = new DateTime(2026, 11, 8, 12, 0, 0);
        var loss = new DesktopSettings
        {
            PointsExit = true,
            DataFluctuation = 1M,
            HoldingSeconds = 0,
            EntryInterval = 0
        };
        loss.Slot.Volume = 0.01M;
        loss.Slot.EntrySide = 2;
        loss.Slot.EntryThreshold = 50M;
        loss.Slot.LossExit = true;
        // The host bid later rises by 0.11 while the hedge stays put; the assertion text expects
        // this move to meet the loss threshold with equality counting.
        loss.Slot.LossThreshold = 110M;
        var moment = start;
        var losing = new SimulationSession(loss, () => moment);
        var guarded = new LocalAutomaticStrategy(losing, () => moment);
        losing.UseQuotes(new QuoteFields(101, 101.01), new QuoteFields(100, 100.01), moment, false);
        await guarded.TickAsync(loss);
        moment = moment.AddSeconds(1);
        losing.UseQuotes(new QuoteFields(101.11, 101.12), new QuoteFields(100, 100.01), moment, false);
        Assert((await guarded.TickAsync(loss))?.Contains("点位止损平仓") == true && losing.Pairs[0].Closed, "点位止损包含等号且不按负盈亏阈值解释");
    }
    /// <summary>
    /// Failures are prefixed with "点位平仓" to identify this check set.
    /// </summary>
    internal static void Assert(bool ok, string message) { if (!ok) throw new InvalidOperationException("点位平仓: " + message); }
}
