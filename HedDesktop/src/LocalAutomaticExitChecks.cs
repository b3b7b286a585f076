/*
 * Checks the automatic exit calculation, which LocalAutomaticStrategy writes into
 * settings.Slot.ProfitThreshold once a pair has opened on both legs. In points mode it runs for
 * both entry sides with mirrored quotes, then a cash-mode session checks when the value is
 * computed, that it is kept, and that manual edits still apply. Finally it checks that an
 * OpenAsync call that leaves no pair keeps the preset threshold.
 */
namespace HedDesktop;

internal static class LocalAutomaticExitChecks
{
    public static async Task RunAsync()
    {
        // 两个方向下自动点位成交后按开仓成交点差单位取相对值
        foreach (var direction in new[] { 0, 1 })
        {
            var now = new DateTime(2026, 11, 8, 12, 0, 0);
            var settings = new DesktopSettings { PointsExit = true, DataFluctuation = 1, HoldingSeconds = 0, EntryInterval = 0, FeePerLot = 5 };
            settings.Slot.AutoExitCalculation = true;
            settings.Slot.Volume = 0.1m;
            settings.Slot.EntrySide = direction == 0 ? 2 : 3;
            settings.Slot.EntryThreshold = 74;
            settings.Slot.ProfitExit = true;
            var session = new SimulationSession(settings, () => now);
            var strategy = new LocalAutomaticStrategy(session, () => now);
            // Host and hedge quotes are swapped between the two passes, so EntrySide 2 and 3 each
            // see a 75-point opening spread on their own side.
            session.UseQuotes(direction == 0 ? new(101, 101.25) : new(100, 100.25), direction == 0 ? new(100, 100.25) : new(101, 101.25), now, false);
            await strategy.TickAsync(settings);
            // In points mode the threshold becomes the negated opening spread, 75 giving -75.
            Check(session.Pairs.Count == 1 && settings.Slot.ProfitThreshold == -75, "点位模式应在双边成交后取开仓点差相反数");
            now = now.AddSeconds(1);
            session.UseQuotes(direction == 0 ? new(100, 100.25) : new(100.75, 101), direction == 0 ? new(100.75, 101) : new(100, 100.25), now, false);
            Check((await strategy.TickAsync(settings))?.Contains("点位盈利平仓") == true && session.Pairs[0].Closed, "自动点位未参与退出判断");
        }
        // 盈点模式进一步验证计算时机：每手计算值×手数，成交后保留，已有的手动值不被本模块改写
        var clock = new DateTime(2026, 11, 8, 12, 0, 0);
        // PointsExit is not set here, so the cash form of the calculation applies.
        var cash = new DesktopSettings { DataFluctuation = 1, HoldingSeconds = 0, EntryInterval = 0 };
        cash.Slot.Volume = 0.1m; cash.Slot.AutoExitCalculation = true; cash.Slot.ProfitExit = true;
        cash.Slot.EntrySide = 2; cash.Slot.EntryThreshold = 74;
        var pairSession = new SimulationSession(cash, () => clock);
        var pairStrategy = new LocalAutomaticStrategy(pairSession, () => clock);
        pairSession.UseQuotes(new(101, 101.25), new(100, 100.25), clock, false);
        await pairStrategy.TickAsync(cash);
        // The absolute opening spread times the configured volume: 75 × 0.1 = 7.5.
        Check(cash.Slot.ProfitThreshold == 7.5m, "盈利模式自动值应取开仓点差绝对值乘配置手数");
        cash.Slot.AutoExitCalculation = false;
        clock = clock.AddSeconds(1);
        pairSession.UseQuotes(new(100.5, 100.75), new(100.5, 100.75), clock, false);
        // The 7.5 set at entry must survive turning AutoExitCalculation off and must not be met by
        // these quotes.
        Check(await pairStrategy.TickAsync(cash) == null && !pairSession.Pairs[0].Closed && cash.Slot.ProfitThreshold == 7.5m, "自动出点应在成交时计算，关闭自动开关不应重写已生成值");
        cash.Slot.ProfitThreshold = 2;
        // Lowering the threshold to 2 while the pair is open must close it on the next tick, so
        // the threshold is read on every tick.
        Check((await pairStrategy.TickAsync(cash))?.Contains("盈利平仓") == true, "持仓中手动修改阈值未生效");
        var failed = cash.Copy(); failed.Slot.AutoExitCalculation = true; failed.Slot.ProfitThreshold = 123;
        var rollback = new SimulationSession(failed, () => clock);
        rollback.UseQuotes(new(101, 101.25), new(100, 100.25), clock, false);
        // The check requires this call to leave no pair and the preset threshold of 123 untouched.
        await rollback.OpenAsync(0, 0, 0.1, true);
        Check(rollback.Pairs.Count == 0 && failed.Slot.ProfitThreshold == 123, "单腿回滚不能生成自动出点");
    }

    internal static void Check(bool ok, string message)
    {
        // The prefix marks failures as coming from the automatic exit checks.
        if (!ok) throw new InvalidOperationException("自动出点: " + message);
    }
}
