/*
 * Drives SimulationSession and LocalAutomaticStrategy through scripted quote and clock changes,
 * asserting after each TickAsync what the strategy returned and what pairs the session holds.
 * Every scenario shares the local `now`, which the session and strategy read through lambdas, so
 * reassigning it moves time for both. It covers the entry threshold, entry side, the holding and
 * entry-interval boundaries, the EntryWait and LoopOrders switches, the gates that block automatic
 * trading, the trading-time windows, and close-fault recovery. The first failed Check throws and
 * ends the run.
 */
namespace HedDesktop;

internal static class LocalAutomaticChecks
{
    public static async Task RunAsync()
    {
        // A fixed date and time keep every elapsed-second and time-of-day result reproducible.
        var now = new DateTime(2026, 11, 7, 12, 0, 0);
        var settings = new DesktopSettings
        {
            EntryWait = true,
            EntryInterval = 60,
            HoldingSeconds = 2,
            LoopOrders = true,
            DataFluctuation = 1
        };
        settings.Slot.Volume = 0.1m;
        settings.Slot.EntrySide = 1;
        settings.Slot.EntryThreshold = 75;
        settings.Slot.ProfitExit = true;
        settings.Slot.ProfitThreshold = 2;
        settings.Slot.LossExit = true;
        settings.Slot.LossThreshold = -10;
        var session = new SimulationSession(settings, () => now);
        var strategy = new LocalAutomaticStrategy(session, () => now);

        void thinQuotes()
        {
            session.UseQuotes(new RecoveredHed.Core.QuoteFields(101, 101.25), new RecoveredHed.Core.QuoteFields(100, 100.25), now, false);
        }

        void winningQuotes()
        {
            session.UseQuotes(new RecoveredHed.Core.QuoteFields(100.5, 100.75), new RecoveredHed.Core.QuoteFields(100.5, 100.75), now, false);
        }

        // The same thin quotes must be refused at EntryThreshold 75 and accepted at 74, so the
        // test expects the entry comparison to be strict.
        thinQuotes();
        Check(await strategy.TickAsync(settings) == null && session.Pairs.Count == 0, "点差等于阈值时不应自动开仓");
        settings.Slot.EntryThreshold = 74;
        // With EntrySide 1 and the host quoted above the hedge, the host leg must be direction 1
        // and the hedge leg direction 0.
        Check((await strategy.TickAsync(settings))?.Contains("双边模拟成交") == true && session.Pairs.Count == 1 && session.Pairs[0].Host.Direction == 1 && session.Pairs[0].Hedge.Direction == 0, "自动开仓方向或成交失败");
        var opened = now;
        now = opened.AddSeconds(1);
        winningQuotes();
        Check(await strategy.TickAsync(settings) == null && !session.Pairs[0].Closed && session.Pairs.Count == 1, "持仓时间未到或已有持仓时错误发单");
        // With HoldingSeconds 2, the pair must still be open at opened+2 and close only at
        // opened+3, so the holding boundary is also strict.
        now = opened.AddSeconds(2);
        winningQuotes();
        Check(await strategy.TickAsync(settings) == null && !session.Pairs[0].Closed, "持仓时间等于边界时不应自动平仓");
        now = opened.AddSeconds(3);
        winningQuotes();
        Check((await strategy.TickAsync(settings))?.Contains("盈利平仓") == true && session.Pairs[0].Closed, "自动盈利平仓失败");
        // The pair closed at opened+3, yet re-entry is expected at opened+61, only 58 s after the
        // close, so the 60 s interval cannot be counted from the close.
        now = opened.AddSeconds(60); thinQuotes();
        Check(await strategy.TickAsync(settings) == null && session.Pairs.Count == 1, "冷却时间等于边界时不应重新开仓");
        now = opened.AddSeconds(61); thinQuotes();
        Check((await strategy.TickAsync(settings))?.Contains("双边模拟成交") == true && session.Pairs.Count == 2, "冷却结束后未重新开仓");
        now = opened.AddSeconds(65); winningQuotes();
        Check((await strategy.TickAsync(settings))?.Contains("盈利平仓") == true, "冷却开关测试的第二笔平仓失败");
        now = opened.AddSeconds(66); thinQuotes();
        // The second pair opened at opened+61, so opened+66 is inside its 60 s interval and
        // EntryWait blocks entry; switching EntryWait off lets the same tick open a third pair.
        Check(await strategy.TickAsync(settings) == null && session.Pairs.Count == 2, "进单等待开启时提前重新开仓");
        settings.EntryWait = false;
        Check((await strategy.TickAsync(settings))?.Contains("双边模拟成交") == true && session.Pairs.Count == 3, "进单等待关闭后仍按进单间隔拦截");

        // `right` never sets LoopOrders, and the later check expects the loop-off status, so this
        // strategy stops after one round.
        var right = new DesktopSettings { EntryInterval = 0, HoldingSeconds = 0 };
        right.Slot.Volume = 0.1m; right.Slot.EntrySide = 3; right.Slot.EntryThreshold = 10; right.Slot.LossExit = true; right.Slot.LossThreshold = -10;
        var second = new SimulationSession(right, () => now);
        var rightStrategy = new LocalAutomaticStrategy(second, () => now);
        second.UseQuotes(new RecoveredHed.Core.QuoteFields(100, 100.25), new RecoveredHed.Core.QuoteFields(101, 101.25), now, false);
        await rightStrategy.TickAsync(right);
        // EntrySide 3 with the hedge quoted above the host reverses the legs: host direction 0,
        // hedge direction 1.
        Check(second.Pairs.Count == 1 && second.Pairs[0].Host.Direction == 0 && second.Pairs[0].Hedge.Direction == 1, "右进方向错误");
        // Moving the host down and the hedge up goes against the open pair, so LossThreshold -10
        // must trigger a stop-loss close.
        now = now.AddSeconds(1); second.UseQuotes(new RecoveredHed.Core.QuoteFields(99, 99.25), new RecoveredHed.Core.QuoteFields(102, 102.25), now, false);
        Check((await rightStrategy.TickAsync(right))?.Contains("止损平仓") == true && second.Pairs[0].Closed, "自动止损应可平掉亏损模拟持仓，不受手动盈利按钮限制");
        now = now.AddSeconds(1);
        second.UseQuotes(new RecoveredHed.Core.QuoteFields(100, 100.25), new RecoveredHed.Core.QuoteFields(101, 101.25), now, false);
        Check(await rightStrategy.TickAsync(right) == null && second.Pairs.Count == 1 && rightStrategy.Status.Contains("循环下单关闭"), "循环下单关闭后不应自动重新进单");

        // 执行条件门控
        foreach (var block in new[] { "real", "zero", "autoLots", "disabled", "stale" })
        {
            // Each pass starts from right.Copy() and changes one condition, or stamps the quotes
            // 10 s old for "stale", and every variant must open nothing.
            var candidateSettings = right.Copy();
            if (block == "real") candidateSettings.HostAccount.SimulationOnly = false;
            if (block == "zero") candidateSettings.Slot.Volume = 0;
            if (block == "autoLots") candidateSettings.Slot.AutomaticLots = true;
            if (block == "disabled") candidateSettings.Slot.EntrySide = 0;
            var candidate = new SimulationSession(candidateSettings, () => now);
            candidate.UseQuotes(new RecoveredHed.Core.QuoteFields(100, 100.25), new RecoveredHed.Core.QuoteFields(101, 101.25),
                block == "stale" ? now.AddSeconds(-10) : now, false);
            var candidateStrategy = new LocalAutomaticStrategy(candidate, () => now);
            Check(await candidateStrategy.TickAsync(candidateSettings) == null && candidate.Pairs.Count == 0, "自动策略保护门控失败: " + block);
        }

        // LoopOrders is off, so exactly one entry and one exit are expected in this flow.
        var timed = settings.Copy(); timed.EntryInterval = 0; timed.HoldingSeconds = 0; timed.LoopOrders = false; timed.PointsExit = false;
        timed.OpenStart = "08:00"; timed.OpenEnd = "17:00"; timed.EntryStart = "09:00"; timed.EntryEnd = "11:00";
        // Exactly 09:00 equals EntryStart, and that tick must not open, so the window start is
        // excluded.
        now = now.Date.AddHours(9);
        var timedFlow = new SimulationSession(timed, () => now, _ => Task.CompletedTask);
        var timedStrategy = new LocalAutomaticStrategy(timedFlow, () => now);
        void thinTimed() => timedFlow.UseQuotes(new RecoveredHed.Core.QuoteFields(101, 101.25), new RecoveredHed.Core.QuoteFields(100, 100.25), now, false);
        void profitableTimed() => timedFlow.UseQuotes(new RecoveredHed.Core.QuoteFields(100.5, 100.75), new RecoveredHed.Core.QuoteFields(100.5, 100.75), now, false);
        thinTimed();
        Check(await timedStrategy.TickAsync(timed) == null && timedFlow.Pairs.Count == 0, "进单窗口起点应排除");
        now = now.AddSeconds(1); thinTimed(); await timedStrategy.TickAsync(timed); Check(timedFlow.Pairs.Count == 1, "进单窗口内部应允许开仓");
        // At 17:00, which equals OpenEnd, the profitable pair must not be closed, so exits are
        // only evaluated inside the open window.
        now = now.Date.AddHours(17); profitableTimed();
        Check(await timedStrategy.TickAsync(timed) == null && !timedFlow.Pairs[0].Closed, "运行窗口外不应自动评估平仓");
        // Noon is outside the 09:00–11:00 entry window but inside the 08:00–17:00 open window, so
        // the exit must still be attempted.
        now = now.Date.AddHours(12); profitableTimed();
        // Four injected NoReply faults must leave the pair open with a recovery pending, and
        // PumpRecoveryAsync must then finish the close.
        timedFlow.InjectCloseFaults(true, Enumerable.Repeat(SimCloseFault.NoReply, 4).ToArray());
        await timedStrategy.TickAsync(timed);
        Check(timedFlow.HasPendingRecovery && !timedFlow.Pairs[0].Closed, "退出窗口错误地使用进单窗口或未登记故障");
        await timedFlow.PumpRecoveryAsync();
        Check(timedFlow.Pairs[0].Closed, "自动退出恢复未完成");
        // Widening EntryEnd to 16:00 puts the clock back inside the entry window, yet the finished
        // single round must still block re-entry.
        timed.EntryEnd = "16:00"; now = now.AddSeconds(1); thinTimed();
        Check(await timedStrategy.TickAsync(timed) == null && timedFlow.Pairs.Count == 1 && timedStrategy.Status.Contains("循环下单关闭"), "恢复完成后丢失单轮完成状态，错误重新进单");
        // After Restart, an unparsable EntryStart must block entry and report the invalid-time
        // status instead of throwing.
        timedStrategy.Restart(); timed.EntryStart = "bad-time";
        Check(await timedStrategy.TickAsync(timed) == null && timedFlow.Pairs.Count == 1 && timedStrategy.Status.Contains("时间格式无效"), "无效时间配置应阻止自动开仓");
        // A 22:00–03:00 window wraps past midnight, so 01:00 is allowed and 12:00 is not.
        Check(LocalTradingTimePolicy.Allows("22:00", "03:00", now.Date.AddHours(1), out _) &&
            !LocalTradingTimePolicy.Allows("22:00", "03:00", now.Date.AddHours(12), out _), "");
    }

    internal static void Check(bool condition, string message)
    {
        // The message becomes the exception text, so it shows which scenario failed.
        if (!condition) throw new InvalidOperationException(message);
    }
}
