/*
 * Runs one automated hedge cycle per TickAsync call against an ITradingSession. Each call first
 * passes gates for account mode, session readiness, pending recovery, quote freshness and the open
 * window. Inside the open window it checks each open pair against the exit rules; outside it, it
 * can clear positions instead. Only when no pair is open does it check the entry conditions and
 * open a new pair. State that carries across ticks includes the last entry attempt, whether a
 * cycle has completed, the host tickets with a requested close, the slippage run state and a
 * slippage pause deadline. TickAsync returns text only when it sent an open or close request;
 * otherwise it updates Status and returns null.
 */
using RecoveredHed.Core;

namespace HedDesktop;

internal sealed class LocalAutomaticStrategy
{
    private ITradingSession session;
    /// <summary>
    /// The clock can be injected so checks can drive time by hand; every time rule in TickAsync
    /// reads it.
    /// </summary>
    private readonly Func<DateTime> clock;
    /// <summary>
    /// Starts at DateTime.MinValue, so the first entry baseline is just the session's last open
    /// time.
    /// </summary>
    private DateTime lastAttempt;
    /// <summary>
    /// Set when a pair this strategy tried to close is seen closed; with LoopOrders off it blocks
    /// new entries until Restart.
    /// </summary>
    private bool completedCycle;
    /// <summary>
    /// Each filled leg records whether its slippage was allowed; once IsRunning turns false,
    /// TickAsync does nothing until Restart.
    /// </summary>
    private SlippageRunState slippage;
    /// <summary>
    /// Only overwritten when a slippage decision carries a deadline; it is never cleared and simply
    /// stops blocking once the clock passes it.
    /// </summary>
    private DateTime? slippagePauseUntil;
    /// <summary>
    /// Host tickets whose automatic close was requested but not yet seen closed; a later tick that
    /// sees such a pair closed counts the cycle as completed.
    /// </summary>
    private readonly HashSet<long> pendingAutomaticExits;
    private string? status;

    public LocalAutomaticStrategy(ITradingSession session, Func<DateTime>? clock = null)
    {
        this.session = session;
        this.clock = clock ?? (() => DateTime.Now);
        lastAttempt = DateTime.MinValue;
        slippage = new SlippageRunState(true, 0, 0);
        pendingAutomaticExits = [];
        status = "本地自动策略未启动";
    }

    public string Status
    {
        // A real session swaps the "本地自动" prefix for "真实自动", so the same messages serve both
        // modes.
        get => session.IsReal ? status?.Replace("本地自动", "真实自动") ?? status! : status!;
        private set => status = value;
    }
    public bool StoppedBySlippage => !slippage.IsRunning;

    /// <summary>
    /// lastAttempt and slippagePauseUntil are left alone, so the entry interval and any active
    /// pause still apply after a restart.
    /// </summary>
    public void Restart()
    {
        completedCycle = false;
        pendingAutomaticExits.Clear();
        slippage = new SlippageRunState(true, 0, 0);
        Status = "本地自动：已启动，等待下一笔有效报价";
    }

    public async Task<string?> TickAsync(DesktopSettings settings, TimeSpan quoteSkew = default)
    {
        // Once stopped, Status is left unchanged so the last slippage message stays visible.
        if (StoppedBySlippage) return null;
        // Both accounts must match the session: a real session needs both non-simulation, a
        // simulated one needs both simulation-only; any mix refuses to run.
        if (session.IsReal
            ? settings.HostAccount.SimulationOnly || settings.HedgeAccount.SimulationOnly
            : !settings.HostAccount.SimulationOnly || !settings.HedgeAccount.SimulationOnly)
        {
            Status = "真实账户模式不运行本地自动策略";
            return null;
        }
        if (!session.Ready)
        {
            Status = "交易连接或权限不可用，自动策略等待";
            return null;
        }
        // This snapshot is taken before any close or open; its count is compared later to detect a
        // newly opened pair.
        var snapshot = session.Pairs;
        // Pending closes are reconciled before the recovery gate, so a close that finished late
        // still marks the cycle completed.
        foreach (var pair in snapshot.Where(pair => pair.Closed))
        {
            if (pendingAutomaticExits.Remove(pair.Host.Ticket)) completedCycle = true;
        }
        if (session.HasPendingRecovery)
        {
            Status = $"本地自动：等待 {session.PendingRecoveryCount} 个恢复任务";
            return null;
        }
        // Read once so every time rule in this tick uses the same instant.
        var now = clock();
        // A quote is usable only when both fields are finite, Bid is above zero and Ask is not
        // below Bid.
        if (!BrokerHealth.FreshQuote(session.LastQuoteAt, now) || !Valid(session.HostQuote) || !Valid(session.HedgeQuote))
        {
            Status = "本地自动：等待有效报价";
            return null;
        }
        var allowed = LocalTradingTimePolicy.Allows(settings.OpenStart, settings.OpenEnd, now, out var timeReason);
        // Outside the window with no reason given and AutoClear on, the loop below runs to clear
        // positions; a given reason or AutoClear off stops the tick here.
        if (!allowed && (timeReason is not null || !settings.AutoClear))
        {
            Status = "本地自动：" + (timeReason ?? "运行时段外");
            return null;
        }
        var open = snapshot.Where(pair => !pair.Closed).ToArray();
        foreach (var pair in open)
        {
            // A pair whose symbols differ from the settings blocks the whole tick inside the
            // window. Outside the window it is skipped, so it is never auto-cleared.
            if (pair.Symbol != settings.Symbol
                || pair.Host.Symbol != settings.HostSymbol
                || pair.Hedge.Symbol != settings.HedgeSymbol)
            {
                if (allowed)
                {
                    Status = "本地自动：持仓品种与配置不符";
                    return null;
                }
                continue;
            }

            // Every path in this branch returns or continues, so the clearing code below runs only
            // outside the window.
            if (allowed)
            {
                var slot = settings.Slot;
                var profitEnabled = slot.ProfitExit;
                var lossEnabled = slot.LossExit;
                // Exits are checked only after the host leg has been held for HoldingSeconds.
                if (AutomaticCloseRules.ShouldEvaluate(
                    profitEnabled,
                    lossEnabled,
                    0,
                    (now - pair.Host.OpenedAt).TotalSeconds,
                    (int)settings.HoldingSeconds))
                {
                    // Combined profit of both legs; the flag tells CurrentProfit which leg it is
                    // pricing.
                    var profit = session.CurrentProfit(pair.Host, true) + session.CurrentProfit(pair.Hedge, false);
                    var threshold = (double)slot.ProfitThreshold;
                    // A host direction of 1 maps to side 0; any other direction maps to side 1.
                    var side = pair.Host.Direction == 1 ? 0 : 1;
                    AutomaticCloseDecision decision;
                    // In point mode, FeePerLot goes to PointModel as a point value. The cached
                    // quote history is tested through PointFluctuates, once for the profit rule
                    // and once for the loss rule.
                    if (settings.PointsExit)
                    {
                        var pointHistory = session.StrategyQuotes;
                        decision = AutomaticCloseRules.PointModel(
                            side,
                            slot.ProfitExit,
                            slot.LossExit,
                            (double)settings.FeePerLot,
                            threshold,
                            (double)slot.LossThreshold,
                            (pointSide, value) => PointFluctuates(pointHistory, settings, pointSide, value, false),
                            (pointSide, value) => PointFluctuates(pointHistory, settings, pointSide, value, true),
                            session.HostQuote,
                            session.HedgeQuote);
                    }
                    else
                    {
                        // A real session uses the host leg's filled lots; a simulated one uses the
                        // configured slot volume.
                        var lots = session.IsReal ? pair.Host.Lots : (double)slot.Volume;
                        // For example, a fee of 20 per lot at 0.1 lots gives a fee amount of 2.
                        var feeAmount = (double)settings.FeePerLot * lots;
                        // The profit threshold is recomputed from lots, fee, EntryProfit and how
                        // long the host leg has been held.
                        threshold = ProfitCloseThreshold.Calculate(
                            lots,
                            (double)settings.FeePerLot,
                            threshold,
                            settings.EntryProfit,
                            (now - pair.Host.OpenedAt).TotalSeconds);
                        // With ProfitExit on, the cached quotes are tested with a per-sample
                        // check. That check forecasts each leg's profit at the sample's prices and
                        // compares it with the fee amount and threshold.
                        var historicalProfitItem = settings.Slot.ProfitExit
                            ? QuoteHistoryRules.IsFluctuate(
                                session.StrategyQuotes,
                                LocalQuotePolicy.Amplitude(settings),
                                null,
                                sample => sample is not null && ProfitForecastGate.Matches(
                                    sample,
                                    feeAmount,
                                    threshold,
                                    value => session.ForecastProfit(pair.Host, value.Host, true),
                                    value => session.ForecastProfit(pair.Hedge, value.Hedge, false)))
                            : false;
                        decision = AutomaticCloseRules.ProfitModel(
                            side,
                            settings.Slot.ProfitExit,
                            settings.Slot.LossExit,
                            historicalProfitItem,
                            profit,
                            threshold,
                            (double)settings.Slot.LossThreshold,
                            session.HostQuote,
                            session.HedgeQuote);
                    }
                    // The ticket is recorded before awaiting the close, so a close that completes
                    // later is still counted as a finished cycle.
                    if (decision.Reason != AutomaticCloseReason.None)
                    {
                        pendingAutomaticExits.Add(pair.Host.Ticket);
                        var closeResult = await session.CloseAsync(pair, false, decision.Reason == AutomaticCloseReason.Profit ? "盈利平仓" : "止损平仓");
                        // Success is judged from a fresh Pairs list, not from the close result
                        // text.
                        if (session.Pairs.Any(value => value.Host.Ticket == pair.Host.Ticket && value.Closed))
                        {
                            completedCycle = true;
                            pendingAutomaticExits.Remove(pair.Host.Ticket);
                            Status = settings.PointsExit
                                ? decision.Reason == AutomaticCloseReason.Profit ? "本地自动：点位盈利平仓" : "本地自动：点位止损平仓"
                                : decision.Reason == AutomaticCloseReason.Profit ? "本地自动：盈利平仓" : "本地自动：止损平仓";
                            return Status + " · " + closeResult;
                        }
                        // The ticket stays pending; a later snapshot that shows the pair closed
                        // sets completedCycle.
                        Status = "本地自动：平仓未完成";
                        return Status + " · " + closeResult;
                    }
                }
                // If this pair needs no exit, the loop moves on to the next open pair; at most one
                // close is sent per tick.
                continue;
            }

            // Auto-clear closes only a pair with both tickets positive and no close price on
            // either leg, one pair per tick.
            if (pair.Host.Ticket > 0 && pair.Hedge.Ticket > 0 && !pair.Host.ClosePrice.HasValue && !pair.Hedge.ClosePrice.HasValue)
            {
                var clearResult = await session.CloseAsync(pair, false, "自动清仓");
                Status = "本地自动：运行时段外自动清仓";
                return Status + " · " + clearResult;
            }
        }
        if (!allowed)
        {
            Status = "本地自动：运行时段外";
            return null;
        }
        // Any open pair, including a skipped mismatched one, blocks new entries.
        if (open.Length != 0)
        {
            Status = "本地自动：持仓中，等待出单条件";
            return null;
        }
        if (completedCycle && !settings.LoopOrders)
        {
            Status = "本地自动：本轮完成，循环下单关闭";
            return null;
        }
        // The entry window is separate from the open window and can be narrower.
        if (!LocalTradingTimePolicy.Allows(settings.EntryStart, settings.EntryEnd, now, out var entryReason))
        {
            Status = "本地自动：" + (entryReason ?? "进单时段外");
            return null;
        }
        if (!session.IsReal && settings.Slot.AutomaticLots)
        {
            Status = "本地自动：请选择手动交易数";
            return null;
        }
        // A zero or negative volume is accepted only for a real session with automatic lots and a
        // positive UnitsPerLot.
        if (settings.Slot.Volume <= 0 && (!session.IsReal || !settings.Slot.AutomaticLots || settings.UnitsPerLot <= 0))
        {
            Status = "本地自动：尚未设置交易数";
            return null;
        }
        if (settings.Slot.EntrySide == 0)
        {
            Status = "本地自动：进单已关闭";
            return null;
        }
        if (slippagePauseUntil is { } paused && paused > now)
        {
            Status = "本地自动：滑点暂停，等待恢复进单";
            return null;
        }
        // The skew's sign is ignored; the default of zero always passes.
        if (quoteSkew.Duration().TotalSeconds > (double)settings.SyncSeconds)
        {
            Status = "本地自动：双端报价时间差超过数据同步设置";
            return null;
        }
        var history = session.StrategyQuotes;
        if (!QuoteHistoryRules.IsSpreadValid(history, (double)settings.HostSpread, (double)settings.HedgeSpread))
        {
            Status = "本地自动：报价缓存中存在超限的主端／对冲端点差";
            return null;
        }
        // The entry interval runs from whichever is later: the session's last open or this
        // strategy's last attempt.
        var baseline = session.LastOpenedAt > lastAttempt ? session.LastOpenedAt : lastAttempt;
        var direction = EntrySignalGate.TryGetDirection(
            false,
            settings.Slot.EntrySide,
            0,
            settings.EntryWait,
            now,
            baseline,
            (int)settings.EntryInterval,
            session.Spread,
            (double)settings.Slot.EntryThreshold,
            () => true,
            side => QuoteHistoryRules.EntryMatches(
                history,
                LocalQuotePolicy.Amplitude(settings),
                side,
                (double)settings.Slot.EntryThreshold));
        if (direction is null)
        {
            // For example, with EntryWait on, an interval of 30 and a baseline 10 s ago, the
            // interval message is shown; otherwise the quote-condition message is.
            Status = settings.EntryWait && (now - baseline).TotalSeconds <= (double)settings.EntryInterval
                ? "本地自动：等待进单间隔"
                : "本地自动：等待连续报价及波动／点差条件";
            return null;
        }
        // Set before the open, so even a failed open delays the next attempt.
        lastAttempt = now;
        // Quotes are captured before the await so the fill prices can be compared with what was
        // intended.
        var intendedHost = session.HostQuote;
        var intendedHedge = session.HedgeQuote;
        var result = await session.OpenAsync(settings.EntryMode, direction.Value, (double)settings.Slot.Volume, false);
        var currentPairs = session.Pairs;
        // A larger pair count means the open created a pair, and the last pair is taken to be the
        // new one.
        if (currentPairs.Count > snapshot.Count)
        {
            var opened = currentPairs[^1];
            RecordSlippage(true, intendedHost, opened.Host, settings);
            RecordSlippage(false, intendedHedge, opened.Hedge, settings);
        }
        if (StoppedBySlippage) result += " · 单端连续三次滑点超限，自动策略已停止";
        else if (slippagePauseUntil is { } pausedUntil && pausedUntil > clock()) result += " · 滑点超限，暂停新开仓";
        Status = "本地自动：" + result;
        return Status;
    }

    /// <summary>
    /// The same sample predicate is given to both matcher slots of IsFluctuate; loss selects the
    /// loss-point rule instead of the profit-point rule.
    /// </summary>
    private static bool PointFluctuates(IReadOnlyList<QuoteHistorySample> history, DesktopSettings settings, int side, double value, bool loss)
    {
        bool Matches(QuoteHistorySample sample) => sample is not null
            && (loss
                ? QuoteHistoryRules.LossPointMatches(side, sample.Spread, value)
                : QuoteHistoryRules.ProfitPointMatches(side, sample.Spread, value));
        return QuoteHistoryRules.IsFluctuate(history, LocalQuotePolicy.Amplitude(settings), Matches, Matches);
    }

    /// <summary>
    /// A leg with no positive ticket did not fill and is not recorded. Each filled leg updates the
    /// run state for its side and may set a new pause deadline.
    /// </summary>
    private void RecordSlippage(bool host, QuoteFields quote, SimOrder order, DesktopSettings settings)
    {
        if (order.Ticket <= 0) return;
        var decision = SlippageGate.Check(quote, order.OpenPrice, order.Direction, (double)settings.Slippage, (int)settings.SlippagePause, clock());
        slippage = slippage.Record(host, decision.Allowed);
        if (decision.PauseUntil is { } paused) slippagePauseUntil = paused;
    }
    private static bool Valid(QuoteFields value) => double.IsFinite(value.Bid) && double.IsFinite(value.Ask) && value.Bid > 0 && value.Ask >= value.Bid;
}
