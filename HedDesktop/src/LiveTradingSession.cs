/*
 * Keeps a journal of paired live orders, each with one leg on the host broker and one on the hedge
 * broker, and moves each leg through phases as it is sent, filled, closed or reconciled. Every
 * change goes through Set, which replaces the record under the lock and rewrites the whole journal
 * to disk before returning. The public trading operations take a one-permit semaphore, and most of
 * them return at once if another is running. Quotes and spread come from a SimulationSession, and
 * brokers are re-read through delegates on every use. A lock file is held open with no sharing for
 * the session's lifetime, so any other opener of the same lock path fails.
 */
using RecoveredHed.Core;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace HedDesktop;

internal sealed class LiveTradingSession : ITradingSession, IDisposable
{
    /// <summary>
    /// Guards records and every journal write. It is re-entered on one thread (SetLeg calls Find
    /// and Set, and Set calls Save), which C# lock permits.
    /// </summary>
    private readonly object sync = new();
    /// <summary>
    /// Held across awaits by each public operation, because a lock on sync cannot span an await.
    /// This is what stops two operations from interleaving.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly List<LivePairRecord> records = new();
    private readonly JsonSerializerOptions json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
    private readonly SimulationSession quotes;
    private readonly Func<DesktopSettings> settings;
    private readonly Func<IExecutionBroker?> hostBroker;
    private readonly Func<IExecutionBroker?> hedgeBroker;
    /// <summary>
    /// The lease is released only in Dispose, or when the constructor fails.
    /// </summary>
    private readonly Func<DateTime> clock; private readonly string path; private readonly FileStream lease;
    /// <summary>
    /// Becomes non-empty after a failed save. Readiness then returns it and blocks new opens, and
    /// nothing in this class clears it.
    /// </summary>
    private string storageError = "";
    private int inFlight;
    public bool IsBusy => Volatile.Read(ref inFlight) != 0;
    public bool IsReal => true;
    public bool Ready => Readiness is null;
    /// <summary>
    /// Returns the first blocking reason, or null when trading may start. It checks, in order:
    /// storage error, simulation-only accounts, each broker connected, each broker's identity
    /// matching its configured account, each broker allowing trading, and finally the two brokers
    /// being different accounts.
    /// </summary>
    public string? Readiness
    {
        get
        {
            if (storageError.Length > 0) return storageError;
            var s = settings();
            if (s.HostAccount.SimulationOnly || s.HedgeAccount.SimulationOnly) return "请连接两端真实账户";
            foreach (var isHost in new[] { true, false })
            {
                var broker = isHost ? hostBroker() : hedgeBroker();
                if (broker is null) return "等待双端连接"; if (broker.Identity != BrokerConnection.ExecutionIdentity(isHost ? s.HostAccount : s.HedgeAccount)) return "连接与配置账户不一致";
                if (!broker.Trading.Allowed) return broker.Trading.Reason;
            }
            if (hostBroker()!.Identity == hedgeBroker()!.Identity) return "主端与对冲端不能使用同一账户";return null;
        }
    }
    /// <summary>
    /// A disconnected broker contributes default(DateTime), so the minimum then becomes
    /// DateTime.MinValue and reads as stale.
    /// </summary>
    public DateTime LastQuoteAt => new[] { hostBroker()?.Snapshot.QuoteReceivedAt ?? default, hedgeBroker()?.Snapshot.QuoteReceivedAt ?? default }.Min();
    /// <summary>
    /// Gives DateTime.MinValue when no pair has been initialized.
    /// </summary>
    public DateTime LastOpenedAt { get { lock (sync) return records.Where(p => p.Initialized).Select(p => p.Created).DefaultIfEmpty().Max(); } }
    public QuoteFields HostQuote => quotes.HostQuote; public QuoteFields HedgeQuote => quotes.HedgeQuote; public SpreadFields Spread => quotes.Spread; public IReadOnlyList<QuoteHistorySample> StrategyQuotes => quotes.StrategyQuotes;
    /// <summary>
    /// A pair needs recovery if any leg is mid-transition, or if exactly one leg is Open. For
    /// example, host Open with hedge NotSent is pending, while both Open or both Closed is not.
    /// </summary>
    static bool Pending(LivePairRecord pair) => new[] { pair.Host, pair.Hedge }.Any(l => l.Phase is LivePhase.Sending or LivePhase.Partial or LivePhase.Uncertain or LivePhase.Closing)
        || (pair.Host.Phase == LivePhase.Open) != (pair.Hedge.Phase == LivePhase.Open);
    public int PendingRecoveryCount { get { lock (sync) return records.Count(Pending); } }
    public bool HasPendingRecovery => PendingRecoveryCount > 0;
    public IReadOnlyList<SimPair> Pairs { get { lock (sync) return records.Select(ToPair).ToArray(); } }
    public IReadOnlyList<LivePairRecord> HistorySnapshot()
    {
        // Settled means both legs are NotSent or Closed and at least one is Closed, so a pair in
        // which neither leg was ever sent is left out.
        lock (sync) return records.Where(pair => pair.Host.Phase is LivePhase.NotSent or LivePhase.Closed && pair.Hedge.Phase is LivePhase.NotSent or LivePhase.Closed
            && (pair.Host.Phase == LivePhase.Closed || pair.Hedge.Phase == LivePhase.Closed)).ToArray();
    }
    /// <summary>
    /// Lists each in-transition leg as its own row keyed by pair id, which AcknowledgeNoFillAsync
    /// takes back.
    /// </summary>
    public IReadOnlyList<PendingTrade> PendingTrades { get { lock (sync) return records.SelectMany(p => new[] { p.Host, p.Hedge }.Where(l => l.Phase is LivePhase.Sending or LivePhase.Partial or LivePhase.Uncertain or LivePhase.Closing)
        .Select(l => new PendingTrade(p.Id, l.Host, l.Symbol, l.Phase, l.Magic, l.Error))).ToArray(); } }
    /// <summary>
    /// Loads and validates the journal. The file must be at most 20,000,000 bytes, have version 1,
    /// hold at most 10,000 pairs with unique ids, and each leg must have a defined phase, a
    /// non-blank account and positive requested lots. Any failure releases the lease and rethrows,
    /// so a bad journal stops construction instead of starting empty.
    /// </summary>
    public LiveTradingSession(SimulationSession quotes, Func<DesktopSettings> settings, Func<IExecutionBroker?> host, Func<IExecutionBroker?> hedge, string path, Func<DateTime>? clock = null)
    {
        this.quotes = quotes; this.settings = settings; hostBroker = host; hedgeBroker = hedge; this.path = path; this.clock = clock ?? (() => DateTime.Now);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The lease is taken before reading, so no other holder of the lock can rewrite the file
        // while it is loaded.
        lease = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        try { if (File.Exists(path)) { if (new FileInfo(path).Length > 20_000_000) throw new InvalidDataException("真实交易记录超出允许大小");
                var journal = JsonSerializer.Deserialize<LiveJournal>(File.ReadAllText(path), json) ?? throw new InvalidDataException("真实交易记录为空");
                if (journal.Version != 1 || journal.Pairs.Count > 10_000 || journal.Pairs.Select(p => p.Id).Distinct().Count() != journal.Pairs.Count) throw new InvalidDataException("真实交易记录版本或结构无效");
                foreach (var pair in journal.Pairs) if (new[] { pair.Host, pair.Hedge }.Any(l => !Enum.IsDefined(l.Phase) || string.IsNullOrWhiteSpace(l.Account) || l.Requested <= 0)) throw new InvalidDataException("真实交易记录含无效订单");
                records.AddRange(journal.Pairs); } } catch { lease.Dispose(); throw; }
    }
    /// <summary>
    /// Serializes the whole list to a uniquely named temp file, flushes it to disk, and then
    /// overwrites the journal with File.Move. The file on disk therefore holds either the old or
    /// the new full content. On failure it records storageError and rethrows, and the finally
    /// removes any leftover temp file.
    /// </summary>
    void Save() { lock (sync) { var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp"; try
        { using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(stream, new LiveJournal(1, records), json); stream.Flush(true); }
            File.Move(temporary, path, true); }
        catch (Exception error) { storageError = "真实交易记录写入失败，停止发单 · " + error.GetType().Name; throw; }
        finally { if (File.Exists(temporary)) File.Delete(temporary); } } }
    /// <summary>
    /// Single throws if the id is missing or duplicated.
    /// </summary>
    LivePairRecord Find(string id) { lock (sync) return records.Single(p => p.Id == id); }
    /// <summary>
    /// The list is changed before Save, so if Save throws, memory is one step ahead of the file.
    /// </summary>
    void Set(LivePairRecord pair) { lock (sync) { int index = records.FindIndex(p => p.Id == pair.Id); if (index < 0) records.Add(pair); else records[index] = pair; Save(); } }
    LiveLeg Leg(string id, bool host) { var pair = Find(id); return host ? pair.Host : pair.Hedge; }
    void SetLeg(string id, LiveLeg leg) { lock (sync) { var pair = Find(id); Set(leg.Host ? pair with { Host = leg } : pair with { Hedge = leg }); } }
    /// <summary>
    /// Refuses when the connected account differs from the one recorded on the leg, so a ticket is
    /// only handled through the account that opened it.
    /// </summary>
    IExecutionBroker Broker(LiveLeg leg) { var broker = (leg.Host ? hostBroker : hedgeBroker)() ?? throw new IOException("对应账户未连接");
        if (broker.Identity != leg.Account) throw new InvalidOperationException("交易记录与当前账户不符，禁止处理该票号"); return broker; }
    void Fresh()
    {
        string? text = Readiness; if (text is not null) throw new InvalidOperationException(text);
        // A disconnected broker, a missing timestamp or a stale one all fail here.
        foreach (var value in new[] { hostBroker(), hedgeBroker() }) if (value?.Snapshot.QuoteReceivedAt is not { } at || !BrokerHealth.FreshQuote(at, clock()))
            throw new InvalidOperationException("双端报价未就绪、过期或时间异常");
    }
    /// <summary>
    /// Returns the order only on a full fill. Sending is persisted before the network call, so an
    /// interrupted send leaves a leg that counts as pending. If trading is disallowed, the leg
    /// stays NotSent with the reason recorded. A mismatched receipt or any exception marks it
    /// Uncertain. A lot difference above 1e-8 marks it Partial.
    /// </summary>
    async Task<BrokerOrderRow?> SendLeg(string id, bool host)
    {
        var leg = Leg(id, host); var broker = Broker(leg); if (!broker.Trading.Allowed) { SetLeg(id, leg with { Error = broker.Trading.Reason }); return null; }
        SetLeg(id, leg with { Phase = LivePhase.Sending });
        // The checked cast throws for a magic outside int range, and the catch records that as
        // Uncertain. id[..12] relies on ids of at least 12 characters; the "N" Guid format gives
        // 32.
        try { var order = await broker.SendMarketAsync(leg.Symbol, leg.Direction, leg.Requested, checked((int)leg.Magic), "Evtetor " + id[..12]);
            // The fill must belong to this account and match the request's magic, symbol and kind.
            // It must also have a positive ticket, finite positive lots and price, and still be
            // open.
            if (order.UserId != broker.Snapshot.UserId || order.Magic != leg.Magic || order.Symbol != leg.Symbol || order.Kind != leg.Direction || order.Ticket <= 0 || !double.IsFinite(order.Lots) || order.Lots <= 0 || !double.IsFinite(order.OpenPrice) || order.OpenPrice <= 0 || order.CloseTime is not null)
                throw new IOException("成交回报与请求身份不符");
            bool full = Math.Abs(order.Lots - leg.Requested) <= .00000001;
            SetLeg(id, leg with { Phase = full ? LivePhase.Open : LivePhase.Partial, Order = order, Error = full ? "" : "实际成交手数与请求不同" });
            return full ? order : null;
        } catch (Exception error) { SetLeg(id, leg with { Phase = LivePhase.Uncertain, Error = Error(error) }); return null; }
    }
    /// <summary>
    /// Formats the exception as its type name, its HResult as 8 hex digits, and its message.
    /// </summary>
    static string Error(Exception error) => $"{error.GetType().Name} (0x{error.HResult:X8}) · {error.Message}";
    /// <summary>
    /// Runs only once and only when both legs are Open. The opening difference comes from the two
    /// fill prices. With AutoExit the exit point is derived from that difference and the volume;
    /// otherwise the stored exit point is kept. If the pair's symbol is the current one, the live
    /// slot threshold is updated as well.
    /// </summary>
    void Initialize(string id) { var pair = Find(id); if (pair.Initialized || pair.Host.Phase != LivePhase.Open || pair.Hedge.Phase != LivePhase.Open) return; double value = pair.Scale.OpeningDifference(pair.Direction, pair.Host.Order!.OpenPrice, pair.Hedge.Order!.OpenPrice);
            var threshold = pair.AutoExit ? AutomaticExitPoint.Calculate(true, pair.PointMode, value, pair.Volume, 0) : pair.ExitPoint;
            Set(pair with { Difference = value, Initialized = true, ExitPoint = threshold }); if (pair.AutoExit && settings().Symbol == pair.Symbol) settings().Slot.ProfitThreshold = (decimal)AutomaticExitPoint.Calculate(true, pair.PointMode, value, pair.Volume, 0); }
    public async Task<string> OpenAsync(int mode, int direction, double lots, bool rejectHedge)
    {
        if (!await gate.WaitAsync(0)) return "真实交易请求仍在处理中";
        Interlocked.Exchange(ref inFlight, 1);
        try
        {
            // Checks run in a fixed order: simulated rejection, mode 0 to 2 and direction 0 or 1,
            // readiness and fresh quotes, and no pending pair. Settings are then copied so later
            // edits do not affect this open.
            if (rejectHedge) throw new InvalidOperationException("真实交易不允许注入模拟拒单"); if (mode is < 0 or > 2 || direction is < 0 or > 1) throw new InvalidDataException("交易参数无效"); Fresh(); if (HasPendingRecovery) return "存在真实未决回报，禁止新开仓，请先核对"; var cfg = settings().Copy(); var host = hostBroker()!.Snapshot; var hedge = hedgeBroker()!.Snapshot;
            // UnitMode 1 divides that account's money figures by 100.
            double hostUnits = cfg.HostAccount.UnitMode == 1 ? 100 : 1, hedgeUnits = cfg.HedgeAccount.UnitMode == 1 ? 100 : 1;
            // Example: host equity 5000 in mode 0 and hedge equity 300000 in mode 1 give min(5000,
            // 3000) = 3000. With UnitsPerLot 1000 that is 3.00 lots. Rounding is to-even at 2
            // decimals, with a cap of 20.
            if (cfg.Slot.AutomaticLots && cfg.UnitsPerLot > 0) { var amount = Math.Min(host.Equity / hostUnits, hedge.Equity / hedgeUnits); lots = Math.Min(20, Math.Round(amount / (double)cfg.UnitsPerLot, 2, MidpointRounding.ToEven)); }
            // Also catches lots that round to 0 when equity is small.
            if (!double.IsFinite(lots) || lots <= 0) return "交易手数无效，未开仓";
            // On a netting account, an existing position in the same symbol would be merged with
            // the new order, so the open is refused.
            foreach (var isHost in new[] { true, false })
            { var account = isHost ? cfg.HostAccount : cfg.HedgeAccount; if (account.LotLimit > 0 && lots > (double)account.LotLimit) throw new InvalidOperationException("交易数超过账户手数上限"); var broker = (isHost ? hostBroker : hedgeBroker)()!; string symbol = isHost ? cfg.HostSymbol : cfg.HedgeSymbol; if (broker.Netting && (await broker.ReadOpenedAsync()).Any(o => o.Symbol == symbol)) throw new InvalidOperationException("净持仓账户已存在同品种订单，禁止合并到其他持仓"); }
            // Snapshots are re-read after the awaits above. Free margin must strictly exceed the
            // configured minimum.
            double hostMargin = hostBroker()!.Snapshot.FreeMargin / hostUnits, hedgeMargin = hedgeBroker()!.Snapshot.FreeMargin / hedgeUnits;
            if (!double.IsFinite(hostMargin) || hostMargin <= (double)cfg.HostMargin) return $"主端可用保证金 {hostMargin:F2} 未超过设定值 {cfg.HostMargin:F2}，未开仓";
            if (!double.IsFinite(hedgeMargin) || hedgeMargin <= (double)cfg.HedgeMargin) return $"对冲端可用保证金 {hedgeMargin:F2} 未超过设定值 {cfg.HedgeMargin:F2}，未开仓";
            string id = Guid.NewGuid().ToString("N");
            // Matches the load limit, so a saved journal can always be loaded again.
            lock (sync) if (records.Count >= 10_000) throw new InvalidOperationException("交易记录已达容量，请先归档");
            // Direction 0 gives the host kind 1 and the hedge kind 0; direction 1 swaps them. The
            // magic is random in [1, int.MaxValue), so it always fits the int cast in SendLeg.
            LiveLeg NewLeg(bool isHost) => new(isHost, (isHost ? hostBroker : hedgeBroker)()!.Identity, isHost ? cfg.HostSymbol : cfg.HedgeSymbol, (isHost ? direction == 0 : direction != 0) ? 1 : 0, RandomNumberGenerator.GetInt32(1, int.MaxValue), lots, LivePhase.NotSent, null, "");
            // The pair is persisted as NotSent before any order goes out.
            Set(new LivePairRecord(id, cfg.Symbol, direction, clock(), SpreadConfiguration.From(cfg), cfg.Slot.AutoExitCalculation, cfg.PointsExit, lots, NewLeg(true), NewLeg(false), 0, false, (double?)cfg.Slot.EntryThreshold, (double?)cfg.Slot.ProfitThreshold, HostUnit: cfg.HostAccount.UnitMode, HedgeUnit: cfg.HedgeAccount.UnitMode));
            await PairSendScheduler.SendAsync(mode, direction, _ => SendLeg(id, true), _ => SendLeg(id, false)); Initialize(id); var result = Find(id);
            // If only one leg filled and the other was never sent, the filled leg is closed. A
            // Partial or Uncertain other leg is left for recovery instead.
            if (result.Host.Phase == LivePhase.Open && result.Hedge.Phase == LivePhase.NotSent) await CloseLeg(id, true);
            if (result.Hedge.Phase == LivePhase.Open && result.Host.Phase == LivePhase.NotSent) await CloseLeg(id, false);
            result = Find(id);
            return result.Initialized ? $"双边真实成交 · 主端 {result.Host.Order!.Ticket} / 对冲端 {result.Hedge.Order!.Ticket}" : HasPendingRecovery ? "真实交易存在未决／部分回报，已保存记录，请核对后再操作" : "真实双边未建立，已处理已知单腿";
        }
        finally { Interlocked.Exchange(ref inFlight, 0); gate.Release(); }
    }
    /// <summary>
    /// Closing is persisted before the call. A disallowed broker throws out of this method to the
    /// caller, while any failure after the phase change is recorded as Uncertain.
    /// </summary>
    async Task CloseLeg(string id, bool host)
    {
        // Only legs holding an order in Open or Partial are closed. Legs already in transition
        // are skipped so no close is sent twice.
        var leg = Leg(id, host); if (leg.Phase is LivePhase.NotSent or LivePhase.Closed) return; var order = leg.Order; if (order is null || leg.Phase is LivePhase.Sending or LivePhase.Uncertain or LivePhase.Closing) return;
        var broker = Broker(leg); if (!broker.Trading.Allowed) throw new InvalidOperationException(broker.Trading.Reason);
        SetLeg(id, leg with { Phase = LivePhase.Closing });
        try { var receipt = await broker.CloseMarketAsync(order);
            // Full closure needs a close time and price, the same identity and kind, lots no less
            // than the original minus 1e-8, and the ticket gone from the open list.
            if (receipt.CloseTime is null || receipt.ClosePrice <= 0 || receipt.UserId != order.UserId || receipt.Symbol != order.Symbol || receipt.Magic != order.Magic || receipt.Kind != order.Kind || receipt.Lots < order.Lots - .00000001
                || (await broker.ReadOpenedAsync()).Any(o => o.Ticket == order.Ticket)) throw new IOException("尚未确认完全平仓");
            // Keeps the original ticket, open price, open time and lots, and takes the close
            // fields from the receipt.
            SetLeg(id, leg with { Phase = LivePhase.Closed, Error = "", Order = receipt with { Ticket = order.Ticket, OpenPrice = order.OpenPrice, OpenTime = order.OpenTime, Lots = order.Lots } });
        } catch (Exception error) { SetLeg(id, leg with { Phase = LivePhase.Uncertain, Error = Error(error) }); }
    }
    /// <summary>
    /// Both brokers are checked up front only when both legs are Open, so an account mismatch
    /// aborts before either leg is closed. ExitMode 0 closes both legs concurrently, 1 closes host
    /// then hedge, 2 closes hedge then host, and any other value throws.
    /// </summary>
    public async Task<string> CloseAsync(SimPair pair, bool profitOnly = false, string? note = null)
    {
        if (!await gate.WaitAsync(0)) return "真实交易请求仍在处理中";
        Interlocked.Exchange(ref inFlight, 1);
        try
        {
            if (pair.LiveId is null) throw new InvalidOperationException("不是本程序登记的真实配对"); var record = Find(pair.LiveId);
            if (record.Host.Phase == LivePhase.Open && record.Hedge.Phase == LivePhase.Open) { Broker(record.Host); Broker(record.Hedge); }
            if (profitOnly && CurrentProfit(pair.Host, true) + CurrentProfit(pair.Hedge, false) <= 0) return "当前双边合计未盈利，未执行平仓"; int mode = settings().ExitMode;
            // The close note is written only once, so a later retry keeps the first reason.
            if (mode is 0 or 1 or 2 && record.CloseNote is null) Set(record with { CloseNote = note ?? (profitOnly ? "盈利平仓" : "手动平仓") });
            if (mode == 0) await Task.WhenAll(CloseLeg(record.Id, true), CloseLeg(record.Id, false));
            else if (mode == 1) { await CloseLeg(record.Id, true); await CloseLeg(record.Id, false); }
            else if (mode == 2) { await CloseLeg(record.Id, false); await CloseLeg(record.Id, true); } else throw new InvalidDataException("出单顺序无效");
            return ToPair(Find(record.Id)).Closed ? "双边真实平仓已确认" : "真实平仓尚未全部确认，请核对交易回报";
        } finally { Interlocked.Exchange(ref inFlight, 0); gate.Release(); }
    }
    /// <summary>
    /// Iterates over a copy because SetLeg replaces entries in the list. Each leg is re-read
    /// through Leg, and orders are never resent.
    /// </summary>
    public async Task<string> ReconcileAsync()
    {
        if (!await gate.WaitAsync(0)) return "真实交易请求仍在处理中";
        Interlocked.Exchange(ref inFlight, 1);
        try
        {
            LivePairRecord[] snapshot;
            lock (sync) snapshot = records.ToArray();
            foreach (var pair in snapshot)
            foreach (var isHost in new[] { true, false })
            {
                var leg = Leg(pair.Id, isHost); if (leg.Phase is LivePhase.NotSent or LivePhase.Closed) continue; var broker = Broker(leg);
                // If the ticket is known it must match; otherwise the symbol, magic and kind
                // identify the order.
                var opened = (await broker.ReadOpenedAsync()).Where(o => o.Symbol == leg.Symbol && o.Magic == leg.Magic && o.Kind == leg.Direction && (leg.Order is null || o.Ticket == leg.Order.Ticket)).ToArray();
                // Exactly one open match is adopted, as Open or Partial depending on its lots.
                if (opened.Length == 1) SetLeg(pair.Id, leg with { Order = opened[0], Phase = Math.Abs(opened[0].Lots - leg.Requested) <= .00000001 ? LivePhase.Open : LivePhase.Partial, Error = "" });
                else if (opened.Length == 0) { var closed = await broker.FindClosedAsync(leg.Order?.Ticket ?? 0, leg.Magic, leg.Symbol, pair.Created);
                    if (closed is not null && closed.CloseTime is not null && closed.ClosePrice > 0 && closed.UserId == broker.Snapshot.UserId && closed.Symbol == leg.Symbol && closed.Kind == leg.Direction && closed.Magic == leg.Magic && closed.Lots >= (leg.Order?.Lots ?? leg.Requested) - .00000001) SetLeg(pair.Id, leg with { Phase = LivePhase.Closed, Order = closed, Error = "" }); else SetLeg(pair.Id, leg with { Phase = LivePhase.Uncertain, Error = "持仓及完整历史均未确认；不自动重发" }); }
                else SetLeg(pair.Id, leg with { Phase = LivePhase.Uncertain, Error = "同一标识匹配多笔订单" }); } 
            // Pairs whose legs both became Open get their opening difference computed here.
            foreach (var pair in snapshot) Initialize(pair.Id);
            return $"真实回报已核对 · 待处理配对 {PendingRecoveryCount}";
        } finally { Interlocked.Exchange(ref inFlight, 0); gate.Release(); }
    }
    public async Task AcknowledgeNoFillAsync(PendingTrade pending)
    { await gate.WaitAsync(); Interlocked.Exchange(ref inFlight, 1);
        // Refuses if any open order has the same symbol and magic, or if history shows a matching
        // order. Only then is the leg reset to NotSent with its order cleared.
        try { var leg = Leg(pending.PairId, pending.Host); var broker = Broker(leg); if ((await broker.ReadOpenedAsync()).Any(o => o.Symbol == leg.Symbol && o.Magic == leg.Magic)) throw new InvalidOperationException("发现匹配持仓，不能标记未成交");
            if (await broker.FindClosedAsync(leg.Order?.Ticket ?? 0, leg.Magic, leg.Symbol, Find(pending.PairId).Created) is not null) throw new InvalidOperationException("发现历史回报，请先执行核对");
            SetLeg(pending.PairId, leg with { Phase = LivePhase.NotSent, Order = null, Error = "用户已在券商端确认未成交" }); }
        finally { Interlocked.Exchange(ref inFlight, 0); gate.Release(); } }
    /// <summary>
    /// Only kinds 0 and 1 are handled, and the order must belong to the connected account.
    /// </summary>
    public async Task<string> CloseSingleAsync(BrokerOrderRow order, bool host)
    {
        if (!await gate.WaitAsync(0)) return "真实交易请求仍在处理中"; Interlocked.Exchange(ref inFlight, 1);
        try { if (order.Kind is not (0 or 1)) return "当前入口只平仓买卖持仓，不处理挂单／余额记录"; var broker = (host ? hostBroker : hedgeBroker)() ?? throw new IOException("对应账户未连接"); if (order.UserId != broker.Snapshot.UserId) throw new InvalidOperationException("所选订单与当前账户不符");
            LivePairRecord? owned; lock (sync) owned = records.FirstOrDefault(p => (host ? p.Host : p.Hedge).Order?.Ticket == order.Ticket && (host ? p.Host : p.Hedge).Account == broker.Identity);
            // An order not in the journal is adopted as a new pair: the order becomes an Open leg,
            // and a NotSent placeholder of the opposite kind with magic 0 sits on the other
            // configured account. The close then follows the same persisted CloseLeg path.
            if (owned is null) { string id = Guid.NewGuid().ToString("N"); var cfg = settings(); var odd = new LiveLeg(host, broker.Identity, order.Symbol, order.Kind, order.Magic, order.Lots, LivePhase.Open, order, "");
                var opposite = new LiveLeg(!host, BrokerConnection.ExecutionIdentity(host ? cfg.HedgeAccount : cfg.HostAccount), order.Symbol, 1 - order.Kind, 0, order.Lots, LivePhase.NotSent, null, "");
                owned = new LivePairRecord(id, cfg.Symbol, 0, clock(), SpreadConfiguration.From(cfg), false, false, order.Lots, host ? odd : opposite, host ? opposite : odd, 0, false, null, null, null, 0, 0); Set(owned); }
            await CloseLeg(owned.Id, host); return Leg(owned.Id, host).Phase == LivePhase.Closed ? "所选真实订单平仓已确认" : "所选订单回报待核对";
        }
        finally { Interlocked.Exchange(ref inFlight, 0); gate.Release(); }
    }
    static SimPair ToPair(LivePairRecord pair) => new(ToOrder(pair.Host), ToOrder(pair.Hedge), pair.Difference) { Symbol = pair.Symbol, LiveId = pair.Id };
    /// <summary>
    /// Ticket and lots are 0 without an order. Close price is 0 for NotSent, the receipt's price
    /// for Closed, and null otherwise.
    /// </summary>
    static SimOrder ToOrder(LiveLeg leg) { var value = leg.Order; return new SimOrder(value?.Ticket ?? 0, leg.Direction, value?.Lots ?? 0, value?.OpenPrice ?? 0, leg.Phase == LivePhase.NotSent ? 0 : leg.Phase == LivePhase.Closed ? value?.ClosePrice : null)
    { Platform = (OrderPlatform?)value?.Platform ?? OrderPlatform.Unknown, Symbol = leg.Symbol, OpenedAt = value?.OpenTime ?? DateTime.MinValue, ClosedAt = value?.CloseTime }; }
    /// <summary>
    /// Single throws unless exactly one leg holds this ticket on the account currently connected
    /// for that side.
    /// </summary>
    LiveLeg OrderLeg(SimOrder order, bool host) { lock (sync) return records.Select(p => host ? p.Host : p.Hedge).Single(l => l.Order?.Ticket == order.Ticket && l.Account == (host ? hostBroker : hedgeBroker)()?.Identity); }
    /// <summary>
    /// Ticket 0 gives 0. A Closed leg uses its stored profit; otherwise the broker reads the live
    /// profit.
    /// </summary>
    public double CurrentProfit(SimOrder order, bool host) { if (order.Ticket == 0) return 0; var leg = OrderLeg(order, host); return leg.Phase == LivePhase.Closed ? leg.Order!.Profit : Broker(leg).ReadMarketProfit(leg.Order!); }
    /// <summary>
    /// Forecasts from the SimOrder's own symbol, price, lots and direction, with the journal used
    /// only to find the broker.
    /// </summary>
    public double ForecastProfit(SimOrder order, QuoteFields quote, bool host) { if (order.Ticket == 0) return 0; var leg = OrderLeg(order, host); return Broker(leg).ForecastProfit(order.Symbol, order.OpenPrice, quote, order.Lots, order.Direction); }
    public void Dispose() => lease.Dispose();
}
