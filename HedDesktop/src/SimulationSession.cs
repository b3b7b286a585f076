/*
 * Simulates a paired trading account, with a host side and a hedge side, by keeping an in-memory
 * ledger of orders that are opened and closed against the current quotes. Opening goes through the
 * shared pair send and outcome flows; a pair is recorded only when both legs fill, and a single
 * filled leg is rolled back. Closing goes through the manual close gate and the pair close
 * scheduler. Closes that fail or get no reply put the ticket in a recovery queue, and
 * PumpRecoveryAsync works through that queue one item per call. Injected fault queues let callers
 * script close failures for each side. Opening, closing and pumping are serialized by one
 * semaphore, and the ledger collections share one lock.
 */
using System.Text.Json;
using RecoveredHed.Core;

namespace HedDesktop;

internal sealed class SimulationSession : ITradingSession
{
    /// <summary>
    /// Guards ledger, ledgerSides, recovery, the recovery queue, the fault queues and pairs. C#
    /// locks are re-entrant, so Reconcile can call EnqueueRecovery while it holds this lock.
    /// </summary>
    private readonly object ledgerLock = new();
    /// <summary>
    /// Lets only one open, close or recovery pump run at a time. Open and close wait for it, while
    /// the pump gives up at once if it is busy.
    /// </summary>
    private readonly SemaphoreSlim operationGate = new(1, 1);
    /// <summary>
    /// Keyed by ticket and holding the latest state of each order: open orders, and orders closed
    /// with a ClosePrice.
    /// </summary>
    private readonly Dictionary<long, SimOrder> ledger = [];
    /// <summary>
    /// Records whether each ticket was opened on the host side (true) or the hedge side (false);
    /// AccountOrders filters the ledger with it.
    /// </summary>
    private readonly Dictionary<long, bool> ledgerSides = [];
    /// <summary>
    /// Tickets that still need recovery. An entry leaves only through Reconcile, so
    /// HasPendingRecovery stays true until the ticket is confirmed closed.
    /// </summary>
    private readonly Dictionary<long, RecoveryWork> recovery = [];
    private readonly RecoveryQueue<RecoveryWork> recoveryQueue = new(1000);
    /// <summary>
    /// Scripted outcomes for host closes; TryClose takes at most one fault per attempt, and a close
    /// runs normally once the queue is empty.
    /// </summary>
    private readonly Queue<SimCloseFault> hostFaults = new();
    private readonly Queue<SimCloseFault> hedgeFaults = new();
    public bool HostAvailable { get; set; } = true;
    public bool HedgeAvailable { get; set; } = true;
    public DateTime LastOpenedAt { get; private set; } = DateTime.MinValue;
    public IReadOnlyList<SimOrder> AccountOrders(bool host)
    {
        lock (ledgerLock)
            return ledger.Values
                .Where(order => ledgerSides[order.Ticket] == host)
                .ToArray();
    }
    public bool HasPendingRecovery { get { lock (ledgerLock) return recovery.Count > 0; } }
    public int PendingRecoveryCount { get { lock (ledgerLock) return recovery.Count; } }
    /// <summary>
    /// Adds faults in order to the chosen side's queue. Each later TryClose on that side uses up
    /// one fault.
    /// </summary>
    internal void InjectCloseFaults(bool host, params SimCloseFault[] faults)
    {
        lock (ledgerLock)
            foreach (SimCloseFault fault in faults)
                (host ? hostFaults : hedgeFaults).Enqueue(fault);
    }
    private SimOrder? LookupOpen(long ticket)
    {
        lock (ledgerLock)
            return ledger.TryGetValue(ticket, out SimOrder? order) &&
                !order.ClosePrice.HasValue ? order : null;
    }
    /// <summary>
    /// Returns null when the side is unavailable, the ticket is unknown or an injected fault stops
    /// the reply. An order already closed comes back unchanged, so repeated calls are harmless.
    /// </summary>
    private SimOrder? TryClose(SimOrder order, bool host)
    {
        lock (ledgerLock)
        {
            if (!(host ? HostAvailable : HedgeAvailable)) return null;
            if (!ledger.TryGetValue(order.Ticket, out SimOrder? current)) return null;
            if (current.ClosePrice.HasValue) return current;
            SimCloseFault? fault = (host ? hostFaults : hedgeFaults).TryDequeue(out SimCloseFault value)
                ? value
                : null;
            // These two faults leave the order open, which is as if the close never ran.
            if (fault is SimCloseFault.NoReply or SimCloseFault.AdapterError) return null;
            SimOrder closed = CloseOrder(current, host ? HostQuote : HedgeQuote);
            ledger[order.Ticket] = closed;
            // With ExecutedWithoutReply the ledger already holds the closed order, but the caller
            // sees null. Recovery later finds it closed through the ledger checks.
            return fault == SimCloseFault.ExecutedWithoutReply ? null : closed;
        }
    }
    /// <summary>
    /// Adding the same ticket twice does nothing, so overlapping close and rollback paths queue one
    /// piece of work per ticket.
    /// </summary>
    private void EnqueueRecovery(SimOrder order, bool host)
    {
        lock (ledgerLock)
        {
            if (recovery.ContainsKey(order.Ticket)) return;
            RecoveryWork work = new(order, host);
            recovery[order.Ticket] = work;
            recoveryQueue.Enqueue(new RecoveryQueueItem<RecoveryWork>(order.Ticket, clock(), work), false);
        }
    }
    /// <summary>
    /// Copies a confirmed close from the ledger into whichever leg of a pair has this ticket and
    /// clears its recovery entry. If the order is still open, it is queued for recovery.
    /// </summary>
    private void Reconcile(SimOrder order, bool host)
    {
        lock (ledgerLock)
        {
            if (!ledger.TryGetValue(order.Ticket, out SimOrder? current) || !current.ClosePrice.HasValue)
            {
                EnqueueRecovery(order, host);
                return;
            }
            for (int index = 0; index < pairs.Count; index++)
            {
                SimPair pair = pairs[index];
                if (pair.Host.Ticket == order.Ticket) pairs[index] = pair with { Host = current };
                else if (pair.Hedge.Ticket == order.Ticket) pairs[index] = pair with { Hedge = current };
            }
            recovery.Remove(order.Ticket);
        }
    }
    /// <summary>
    /// Rolls back one filled leg. If the rollback returns null but the ledger shows the order
    /// closed (for example after ExecutedWithoutReply), the ledger's closed copy is returned
    /// instead.
    /// </summary>
    private async Task<SimOrder?> RollbackAsync(SimOrder order, bool host)
    {
        SimOrder? result = await SingleLegRollback.RunAsync(
            order.Ticket,
            (_, _) => Task.FromResult(TryClose(order, host)),
            LookupOpen,
            (_, _) => TryClose(order, host),
            _ =>
            {
                EnqueueRecovery(order, host);
                return;
            });
        lock (ledgerLock) return result ?? (ledger[order.Ticket].ClosePrice.HasValue ? ledger[order.Ticket] : null);
    }
    /// <summary>
    /// Handles at most one due recovery item per call and returns a status line, or null when there
    /// was nothing to do.
    /// </summary>
    public async Task<string?> PumpRecoveryAsync()
    {
        // A zero timeout means the call returns null at once while an open or close holds the
        // gate, rather than waiting.
        if (!await operationGate.WaitAsync(0)) return null;
        try
        {
            (RecoveryQueueItem<RecoveryWork>? item, _) = recoveryQueue.Poll(clock());
            if (item is null) return null;
            // A queued item whose ticket has already been reconciled is stale and is dropped.
            lock (ledgerLock) if (!recovery.ContainsKey(item.Ticket)) return null;
            RecoveryWork work = item.State;
            // An order that closed after it was queued (for example a delayed
            // ExecutedWithoutReply) is reconciled without any new close attempt.
            lock (ledgerLock)
                if (ledger.TryGetValue(item.Ticket, out SimOrder? current) && current.ClosePrice.HasValue)
                {
                    Reconcile(work.Order, work.Host);
                    return $"模拟恢复确认已平仓 · {item.Ticket}";
                }
            // Attempts carries the count from earlier pumps, so retry policy builds up across
            // calls. Every close callback goes back through TryClose, so any injected faults still
            // apply.
            RecoveryResult<SimOrder> result = await RecoveryProcessor.ProcessAsync(
                item.Ticket,
                work.Attempts,
                () => work.Host ? HostAvailable : HedgeAvailable,
                LookupOpen,
                LookupOpen,
                (_, _) => Task.FromResult(TryClose(work.Order, work.Host)),
                ticket => RecoveryOrderFlow.ForceCloseAsync(
                    ticket,
                    LookupOpen,
                    () => work.Host ? HostAvailable : HedgeAvailable,
                    (_, _) => Task.FromResult(TryClose(work.Order, work.Host)),
                    (_, _) => TryClose(work.Order, work.Host),
                    _ => ledger[item.Ticket],
                    delay),
                delay);
            lock (ledgerLock)
            {
                if (ledger.TryGetValue(item.Ticket, out SimOrder? current) && current.ClosePrice.HasValue)
                {
                    Reconcile(work.Order, work.Host);
                    return $"模拟恢复平仓完成 · {item.Ticket}";
                }
                // Work is a record, so the attempt count moves forward by replacing the stored
                // entry with a copy.
                RecoveryWork updated = work with { Attempts = result.AttemptCount };
                recovery[item.Ticket] = updated;
                // An explicit retry delay takes priority; Unavailable falls back to the policy's
                // fixed delay. With no delay the item is not queued again, but its recovery entry
                // stays in place.
                int? retry = result.RetryAfterSeconds ??
                    (result.Outcome == RecoveryOutcome.Unavailable ? RecoveryRetryPolicy.UnavailableDelaySeconds : null);
                if (retry.HasValue)
                    recoveryQueue.Enqueue(new RecoveryQueueItem<RecoveryWork>(
                        item.Ticket,
                        clock().AddSeconds(retry.Value),
                        updated), true);
                return $"模拟恢复 · {item.Ticket} · {result.Outcome} · 待处理 {recovery.Count}";
            }
        }
        finally
        {
            operationGate.Release();
        }
    }
    public bool IsReal => false;
    /// <summary>
    /// Both simulated sides must be available; OpenAsync checks the same condition.
    /// </summary>
    public bool Ready => HostAvailable && HedgeAvailable;
    public double CurrentProfit(SimOrder order, bool host) => Profit(order, host ? HostQuote : HedgeQuote);
    /// <summary>
    /// The host flag is not used; the order is always valued against the quote it is given.
    /// </summary>
    public double ForecastProfit(SimOrder order, QuoteFields quote, bool host) => Profit(order, quote);
    /// <summary>
    /// Incremented before use, so the first simulated ticket is 100001.
    /// </summary>
    private long nextTicket = 100000;
    private readonly List<SimPair> pairs = [];
    private readonly List<string> closeTrace = [];
    private QuoteBuffer<QuoteHistorySample> strategyQuotes = new();
    /// <summary>
    /// Clock and delay can be injected so that recovery scheduling and retry waits can be driven
    /// without real time.
    /// </summary>
    public SimulationSession(DesktopSettings? settings = null, Func<DateTime>? clock = null,
        Func<int, Task>? delay = null)
    {
        this.settings = settings ?? new DesktopSettings();
        quoteSource = QuoteSource(this.settings);
        this.clock = clock ?? (() => DateTime.Now);
        this.delay = delay ?? Task.Delay;
        // Results are discarded, so any exception these raise for bad settings shows up here
        // rather than on first use.
        _ = SpreadConfiguration.From(this.settings);
        _ = LocalQuotePolicy.Capacity(this.settings);
    }
    public void ApplySettings(DesktopSettings value)
    {
        _ = SpreadConfiguration.From(value);
        _ = LocalQuotePolicy.Capacity(value);
        string source = QuoteSource(value);
        // Quote history is reset only when the symbols or account identity change; other setting
        // changes keep the history.
        if (source != quoteSource)
        {
            strategyQuotes = new QuoteBuffer<QuoteHistorySample>();
            hasObservedQuote = false;
            quoteSource = source;
        }
        settings = value;
    }
    /// <summary>
    /// Builds a JSON string used only as a comparison key for the quote source, made of the symbols
    /// and each account's platform, user, server and simulation flag.
    /// </summary>
    private static string QuoteSource(DesktopSettings value) =>
        JsonSerializer.Serialize(new
        {
            value.Symbol,
            value.HostSymbol,
            value.HedgeSymbol,
            Host = new
            {
                value.HostAccount.Platform,
                value.HostAccount.UserId,
                value.HostAccount.Server,
                value.HostAccount.SimulationOnly
            },
            Hedge = new
            {
                value.HedgeAccount.Platform,
                value.HedgeAccount.UserId,
                value.HedgeAccount.Server,
                value.HedgeAccount.SimulationOnly
            }
        });
    public QuoteFields HostQuote { get; private set; }
    public QuoteFields HedgeQuote { get; private set; }
    public IReadOnlyList<SimPair> Pairs { get { lock (ledgerLock) { return pairs.ToArray(); } } }
    public IReadOnlyList<string> LastCloseTrace => closeTrace.ToArray();
    public DateTime LastQuoteAt { get; private set; }
    public IReadOnlyList<QuoteHistorySample> StrategyQuotes => strategyQuotes.Snapshot();
    public void ResetQuoteHistory()
    {
        strategyQuotes = new QuoteBuffer<QuoteHistorySample>();
        hasObservedQuote = false;
        LastQuoteAt = default;
    }

    public void UseQuotes(QuoteFields host, QuoteFields hedge, DateTime receivedAt,
        bool recordEveryTick = true)
    {
        // The first quote always counts as different, so history starts even when recordEveryTick
        // is false.
        bool differs = !hasObservedQuote || host != HostQuote || hedge != HedgeQuote;
        HostQuote = host;
        HedgeQuote = hedge;
        LastQuoteAt = receivedAt;
        // Spread is read after HostQuote and HedgeQuote are updated, so the sample pairs the new
        // quotes with their own spread.
        if (differs || recordEveryTick)
        {
            strategyQuotes.Append(new QuoteHistorySample(host, hedge, Spread),
                LocalQuotePolicy.Capacity(settings));
            hasObservedQuote = true;
        }
    }
    public double HostRollbackProfit { get; private set; }
    public double HedgeRollbackProfit { get; private set; }

    /// <summary>
    /// At tick 0: host = 2400 and tick becomes 1, so hedge = cos(0.7)*0.26 ≈ 0.199. That gives a
    /// host quote of 2399.91/2400.09 and a hedge quote of 2400.12/2400.28.
    /// </summary>
    public void AdvanceQuote()
    {
        // Simulation only: deterministic smooth quotes around 2400
        double host = 2400 + Math.Sin(tick++ * 0.39) * 0.48;
        // Uses tick after the increment above, so the two legs use different phases.
        double hedge = Math.Cos(tick * 0.7) * 0.26;
        UseQuotes(new QuoteFields(Math.Round(host - 0.09, 2), Math.Round(host + 0.09, 2)),
            new QuoteFields(Math.Round(host + hedge - 0.08, 2), Math.Round(host + hedge + 0.08, 2)),
            clock());
    }
    private int tick;
    private string quoteSource;
    private bool hasObservedQuote;
    private DesktopSettings settings;
    private readonly Func<DateTime> clock;
    private readonly Func<int, Task> delay;
    public SpreadFields Spread => SpreadConfiguration.From(settings)
        .Calculate(HostQuote, HedgeQuote);
    /// <summary>
    /// Refuses new opens while any recovery is pending, so unreconciled legs cannot pile up.
    /// </summary>
    public async Task<string> OpenAsync(int mode, int direction, double lots, bool rejectHedge = false)
    {
        await operationGate.WaitAsync();
        try
        {
            if (HasPendingRecovery) return "模拟恢复尚未完成，禁止新开仓";
            if (!HostAvailable || !HedgeAvailable) return "模拟账户未连接，禁止新开仓";
            return await OpenCoreAsync(mode, direction, lots, rejectHedge);
        }
        finally
        {
            operationGate.Release();
        }
    }
    private async Task<string> OpenCoreAsync(int mode, int direction, double lots, bool rejectHedge)
    {
        // A copy is taken so that ApplySettings during the awaits cannot change the limits,
        // symbols or platforms this open uses; the quotes are captured for the same reason.
        DesktopSettings operationSettings = settings.Copy();
        SpreadConfiguration spread = SpreadConfiguration.From(operationSettings);
        QuoteFields host = HostQuote, hedge = HedgeQuote;
        if (lots <= 0 || !double.IsFinite(lots)) return "请在订单配置中设置大于零的交易数";
        // A LotLimit of zero or less means that account has no limit.
        if ((operationSettings.HostAccount.LotLimit > 0 && lots > (double)operationSettings.HostAccount.LotLimit) ||
            (operationSettings.HedgeAccount.LotLimit > 0 && lots > (double)operationSettings.HedgeAccount.LotLimit))
            return "交易数超过账户手数上限";
        (SimOrder? hostReply, SimOrder? hedgeReply) = await PairSendScheduler.SendAsync(mode, direction,
            side => Task.FromResult(Submit(
                (OrderPlatform)operationSettings.HostAccount.Platform,
                operationSettings.HostSymbol,
                host,
                side,
                lots,
                false,
                true)),
            side => Task.FromResult(Submit(
                (OrderPlatform)operationSettings.HedgeAccount.Platform,
                operationSettings.HedgeSymbol,
                hedge,
                side,
                lots,
                rejectHedge,
                false)));
        // The pair is recorded only in the both-filled callback. A single fill is passed to the
        // matching RollbackAsync.
        PairOutcomeResult<SimOrder> outcome = await PairOutcomeFlow.ProcessAsync(hostReply, hedgeReply,
            () => Task.CompletedTask,
            order => RollbackAsync(order, true),
            order => RollbackAsync(order, false),
            (left, right) =>
            {
                double spreadPoints = spread.OpeningDifference(direction, left.OpenPrice, right.OpenPrice);
                lock (ledgerLock)
                    pairs.Insert(0, new SimPair(left, right, spreadPoints) { Symbol = operationSettings.Symbol });
                LastOpenedAt = clock();
                if (operationSettings.Slot.AutoExitCalculation)
                {
                    double exit = AutomaticExitPoint.Calculate(true, operationSettings.PointsExit,
                        spreadPoints, (double)operationSettings.Slot.Volume,
                        (double)operationSettings.Slot.ProfitThreshold);
                    // The pair is already inserted when this throws, so the position exists even
                    // though the open reports an error.
                    if (!double.IsFinite(exit) || exit < (double)decimal.MinValue || exit > (double)decimal.MaxValue)
                        throw new InvalidOperationException("模拟持仓已建立，但自动出点超出可显示范围，请手动处理持仓");
                    // Writes to the live settings rather than the copy, so the new threshold is
                    // kept for later operations.
                    settings.Slot.ProfitThreshold = (decimal)exit;
                }
                return Task.CompletedTask;
            });
        SimOrder? rollback = outcome.RollbackResult;
        // The else belongs to the inner if, so a HostOnly rollback adds to the host total and any
        // other outcome adds to the hedge total. The order is closed, so Profit uses its close
        // price.
        if (rollback is not null)
            if (outcome.Outcome == PairOutcome.HostOnly) HostRollbackProfit += Profit(rollback, HostQuote);
            else HedgeRollbackProfit += Profit(rollback, HedgeQuote);
        return outcome.Outcome switch
        {
            PairOutcome.MissingBoth => "模拟开仓未成交 · 两端均无回报",
            PairOutcome.BothReported => $"双边模拟成交 · 主端 {hostReply!.Ticket} / 对冲端 {hedgeReply!.Ticket}",
            _ => rollback is null
                ? "模拟单腿回滚未收到回报"
                : $"模拟单腿回滚完成 · 票号 {rollback.Ticket} · 平仓价 {rollback.ClosePrice:F2}"
        };
    }
    public async Task<string> CloseAsync(SimPair pair, bool profitOnly = false, string? note = null)
    {
        await operationGate.WaitAsync();
        try
        {
            return await CloseCoreAsync(pair, profitOnly);
        }
        finally
        {
            operationGate.Release();
        }
    }
    /// <summary>
    /// closeTrace records each callback as it runs: H/G for a host/hedge close attempt, QH/QG for a
    /// recovery enqueue and TIMEOUT, so the order of side effects can be inspected afterwards.
    /// </summary>
    private async Task<string> CloseCoreAsync(SimPair pair, bool profitOnly)
    {
        closeTrace.Clear();
        // The caller's pair may be an old copy; it is refreshed from the current list by host
        // ticket before IndexOf looks it up by record equality.
        pair = Pairs.FirstOrDefault(value => value.Host.Ticket == pair.Host.Ticket) ?? pair;
        int index = pairs.IndexOf(pair);
        if (index < 0 || pair.Closed) return "请选择一条待平仓的订单";
        // Every sample in the quote history must be within the configured host and hedge spreads,
        // otherwise the close is deferred.
        if (!QuoteHistoryRules.IsSpreadValid(StrategyQuotes,
            (double)settings.HostSpread,
            (double)settings.HedgeSpread)) return "模拟平仓等待：报价缓存中存在超限的主端／对冲端点差";
        int mode = settings.ExitMode;
        if (mode is not (0 or 1 or 2)) return "出单模式无效，请重新保存配置";
        string? failure = null;
        // The callback receives the two legs' current profits. With profitOnly it may be skipped,
        // in which case failure stays null and the pair stays open.
        await ManualCloseGate.CloseAsync(
            new CloseSlot(true, pair.Host.Ticket, pair.Hedge.Ticket),
            ticket => ticket == pair.Host.Ticket ? SimulationSession.Profit(pair.Host, HostQuote) : null,
            ticket => ticket == pair.Hedge.Ticket ? SimulationSession.Profit(pair.Hedge, HedgeQuote) : null,
            profitOnly,
            async slot =>
            {
                PairCloseResult<SimOrder> result = await PairCloseScheduler.CloseBothAsync(mode,
                    () =>
                    {
                        closeTrace.Add("H");
                        return Task.FromResult(TryClose(pair.Host, true));
                    },
                    () =>
                    {
                        closeTrace.Add("G");
                        return Task.FromResult(TryClose(pair.Hedge, false));
                    },
                    () =>
                    {
                        closeTrace.Add("QH");
                        EnqueueRecovery(pair.Host, true);
                    },
                    () =>
                    {
                        closeTrace.Add("QG");
                        EnqueueRecovery(pair.Hedge, false);
                    },
                    delay,
                    () => closeTrace.Add("TIMEOUT"));
                // A side that is still open after the synchronous retries is handed to
                // EnqueueRecovery.
                _ = await PairCloseOutcomeFlow.ProcessAsync(result, order => order.ClosePrice ?? 0,
                    (_, _) => { },
                    side => PairCloseScheduler.RetrySynchronousAsync(
                        () => side == OrderEventSide.Host ? TryClose(pair.Host, true) : TryClose(pair.Hedge, false),
                        delay),
                    side => EnqueueRecovery(side == OrderEventSide.Host ? pair.Host : pair.Hedge,
                        side == OrderEventSide.Host),
                    side => LookupOpen(side == OrderEventSide.Host ? pair.Host.Ticket : pair.Hedge.Ticket) is not null,
                    _ => { },
                    () => { },
                    null,
                    () => { });
                // Reconciling both legs moves confirmed closes into pairs and queues any leg that
                // is still open, whichever path ran before.
                Reconcile(pair.Host, true);
                Reconcile(pair.Hedge, false);
                if (result.Host is null || result.Hedge is null) failure = "模拟平仓未完成 · 已登记恢复任务";
            });
        // index is still valid because the operation gate blocks other opens from inserting ahead
        // of this pair during the close.
        SimPair current = pairs[index];
        return !current.Closed ? failure ?? "当前双边合计未盈利 · 平仓未执行"
            : $"双边模拟平仓 · 主端 {current.Host.ClosePrice:F2} / 对冲端 {current.Hedge.ClosePrice:F2}";
    }
    /// <summary>A closed order is valued at its close price.</summary>
    public static double Profit(SimOrder order) => Profit(order, default);
    public static double Profit(SimOrder order, QuoteFields quote)
    {
        // An open order is valued at Bid for direction 0, otherwise Ask. For a direction 0 order
        // opened at 2400.09, valued at 2400.50 with 0.1 lots, the result is 0.41*0.1*100 = 4.1.
        double price = order.ClosePrice ?? (order.Direction == 0 ? quote.Bid : quote.Ask);
        // For direction 1, opened at 2399.91 and valued at an Ask of 2399.50 with 0.2 lots, the
        // result is 0.41*0.2*100 = 8.2.
        return (order.Direction == 0 ? price - order.OpenPrice : order.OpenPrice - price) * order.Lots * 100;
    }
    /// <summary>
    /// reject makes the fill callback return null, which simulates a leg with no fill. Only filled
    /// orders get into the ledger and the side map.
    /// </summary>
    private SimOrder? Submit(OrderPlatform platform, string symbol, QuoteFields quote, int direction,
        double lots, bool reject, bool host)
    {
        // Requests a price of 0 and takes the fill price from the captured quote through the
        // adapter flow, so the open price matches what was quoted.
        SimOrder? order = SendAdapterFlow.Send(platform,
            new SendOrderRequest(symbol, direction, lots, 0),
            1,
            () => true,
            _ => quote,
            request => reject
                ? null
                : new SimOrder(++nextTicket, request.Kind, request.Volume, request.Price) { Platform = platform, Symbol = symbol, OpenedAt = clock() },
            reply => reply,
            null,
            _ => { });
        if (order is not null)
            lock (ledgerLock)
            {
                ledger[order.Ticket] = order;
                ledgerSides[order.Ticket] = host;
            }
        return order;
    }
    private SimOrder? CloseHost(SimOrder order) =>
        order.ClosePrice.HasValue ? order : CloseOrder(order, HostQuote);
    private SimOrder? CloseHedge(SimOrder order) =>
        order.ClosePrice.HasValue ? order : CloseOrder(order, HedgeQuote);
    /// <summary>
    /// Sends the close through the same MT5 or MT4 adapter flow as a live order would use, with
    /// lookup callbacks that know only this order's ticket.
    /// </summary>
    private SimOrder CloseOrder(SimOrder order, QuoteFields quote)
    {
        if (order.Platform == OrderPlatform.Mt5)
            return CloseAdapterFlow.CloseMt5(
                order.Ticket,
                0,
                1,
                ticket => ticket != order.Ticket ? null : new Mt5ClosePosition(ticket, order.Symbol, order.Lots),
                ticket => ticket != order.Ticket ? null : order.Direction,
                (_, price, _) => order with
                {
                    ClosePrice = price == 0 ? order.Direction == 0 ? quote.Bid : quote.Ask : price,
                    ClosedAt = clock()
                },
                _ => { }) ?? throw new InvalidOperationException("MT5 模拟平仓未返回回报");
        // checked makes a ticket too large for the MT4 int ticket throw OverflowException rather
        // than wrap around.
        int ticket = checked((int)order.Ticket);
        double closePrice = 0;
        Mt4CloseOrder? closeResult = CloseAdapterFlow.CloseMt4(
            ticket,
            0,
            1,
            id => id != ticket ? null : new Mt4CloseOrder(ticket, order.Symbol, order.Lots, order.Direction),
            _ => quote,
            (reply, price) =>
            {
                // The MT4 flow reports the price separately from the reply, so it is captured here
                // and applied to the closed copy.
                closePrice = price;
                return reply;
            },
            _ => { },
            _ => { });
        return closeResult is null
            ? throw new InvalidOperationException("MT4 模拟平仓未返回回报")
            : order with { ClosePrice = closePrice, ClosedAt = clock() };
    }
    /// <summary>
    /// Pending recovery for one ticket: the order as queued, its side, and the close attempts so
    /// far.
    /// </summary>
    private sealed record RecoveryWork(SimOrder Order, bool Host, int Attempts = 0);
}
