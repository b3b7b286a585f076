/*
 * Checks money-profit exits against a SimulationSession with a hand-advanced clock, in three
 * scenarios. First, a reported profit above the threshold must not close while the fee-adjusted
 * forecast falls short. Second, an older cached quote with too little forecast profit, or
 * FluctuationCount set to 1, must hold the close until all cached quotes qualify. Third, with
 * EntryProfit on, the dynamic threshold must apply only after more than 10800 s of holding.
 */
using RecoveredHed.Core;

namespace HedDesktop;

internal static class LocalProfitChecks
{
    public static async Task RunAsync()
    {
        var now = new DateTime(2026, 11, 8, 12, 0, 0);
        var settings = Settings();
        var session = new SimulationSession(settings, () => now);
        var strategy = new LocalAutomaticStrategy(session, () => now);

        // Opening quotes place the host 1.00 above the hedge, each with a 0.25 spread.
        session.UseQuotes(new QuoteFields(101, 101.25), new QuoteFields(100, 100.25), now, false);
        await strategy.TickAsync(settings);
        now = now.AddSeconds(1);
        // Both sides meet at 100.5. The fee of 20 × 0.1 = 2 leaves the forecast short, so no close
        // is expected.
        session.UseQuotes(new QuoteFields(100.5, 100.75), new QuoteFields(100.5, 100.75), now, false);
        Assert(await strategy.TickAsync(settings) is null && !session.Pairs[0].Closed, "报告利润超过阈值，但预测扣费不足时不能平仓");
        session.UseQuotes(new QuoteFields(100.4, 100.65), new QuoteFields(100.6, 100.85), now, false);
        Assert((await strategy.TickAsync(settings))?.Contains("盈利平仓") == true && session.Pairs[0].Closed, "非零费用盈利判断失败");

        var historical = Settings();
        // A larger DataFluctuation keeps more cached quotes in play, so the earlier weak quote
        // still counts.
        historical.DataFluctuation = 2M;
        historical.FluctuationCount = 0;
        var historySession = new SimulationSession(historical, () => now);
        var historyStrategy = new LocalAutomaticStrategy(historySession, () => now);
        historySession.UseQuotes(new QuoteFields(101, 101.25), new QuoteFields(100, 100.25), now, false);
        await historyStrategy.TickAsync(historical);
        now = now.AddSeconds(1);
        historySession.UseQuotes(new QuoteFields(100.5, 100.75), new QuoteFields(100.5, 100.75), now, false);
        await historyStrategy.TickAsync(historical);
        historySession.UseQuotes(new QuoteFields(100.4, 100.65), new QuoteFields(100.6, 100.85), now, false);
        Assert(await historyStrategy.TickAsync(historical) is null && !historySession.Pairs[0].Closed, "不能忽略缓存里预测利润不足的旧报价");
        historySession.UseQuotes(new QuoteFields(100.35, 100.6), new QuoteFields(100.65, 100.9), now, false);
        // Raising FluctuationCount to 1 is expected to block the close; resetting it to 0 lets the
        // same quotes close.
        historical.FluctuationCount = 1;
        Assert(await historyStrategy.TickAsync(historical) is null && !historySession.Pairs[0].Closed, "历史盈利预测也应检查相邻点差波动");
        historical.FluctuationCount = 0;
        Assert((await historyStrategy.TickAsync(historical))?.Contains("盈利平仓") == true && historySession.Pairs[0].Closed, "所有报价利润满足后未恢复平仓");

        var dynamic = Settings();
        // Zero fee and a threshold of 10 isolate the time-based threshold adjustment.
        dynamic.FeePerLot = 0;
        dynamic.Slot.ProfitThreshold = 10;
        dynamic.EntryProfit = true;
        var clock = now;
        var dynamicSession = new SimulationSession(dynamic, () => clock);
        var dynamicStrategy = new LocalAutomaticStrategy(dynamicSession, () => clock);
        dynamicSession.UseQuotes(new QuoteFields(101, 101.25), new QuoteFields(100, 100.25), clock, false);
        await dynamicStrategy.TickAsync(dynamic);
        // Exactly 10800 s of holding must not yet change the threshold.
        clock = clock.AddSeconds(10800);
        dynamicSession.UseQuotes(new QuoteFields(100.4, 100.65), new QuoteFields(100.6, 100.85), clock, false);
        Assert(await dynamicStrategy.TickAsync(dynamic) is null && !dynamicSession.Pairs[0].Closed, "三小时等号不能提前调整阈值");
        // One millisecond past the limit, but with EntryProfit off and SmartPrediction on, no
        // close is expected.
        clock = clock.AddMilliseconds(1);
        dynamic.EntryProfit = false;
        dynamic.SmartPrediction = true;
        // The same quotes are fed again with the new time so they stay fresh for the quote check.
        dynamicSession.UseQuotes(dynamicSession.HostQuote, dynamicSession.HedgeQuote, clock, false);
        Assert(await dynamicStrategy.TickAsync(dynamic) is null && !dynamicSession.Pairs[0].Closed, "进单机制关闭时，不能用智能预判开关调整阈值");
        dynamic.EntryProfit = true;
        dynamic.SmartPrediction = false;
        Assert((await dynamicStrategy.TickAsync(dynamic))?.Contains("盈利平仓") == true && dynamicSession.Pairs[0].Closed, "超过三小时后未使用动态盈利阈值");
    }

    internal static void Assert(bool ok, string message) { if (!ok) throw new InvalidOperationException("盈利预测: " + message); }
    /// <summary>
    /// Shared baseline: fee 20 per lot, volume 0.1, EntrySide 2, entry threshold 74 and profit exit
    /// at threshold 2, with no holding time and no entry interval.
    /// </summary>
    internal static DesktopSettings Settings() => new()
    {
        DataFluctuation = 1M,
        HoldingSeconds = 0,
        EntryInterval = 0,
        FeePerLot = 20M,
        Slot =
        {
            Volume = 0.1M,
            EntrySide = 2,
            EntryThreshold = 74M,
            ProfitExit = true,
            ProfitThreshold = 2M
        }
    };
}
