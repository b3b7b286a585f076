/*
 * Runs a chain of self-checks against the live trading session, using two in-memory fake brokers,
 * a quote session and a journal file in a temporary directory. RunAsync builds a fresh Fixture for
 * each scenario and sets settings, broker fault flags and the clock. It then drives the session
 * through open, close, reconcile and automatic-strategy ticks. Each scenario asserts on the fakes'
 * send and close counters, the shared trace, pending-recovery state and persisted history. Expect
 * and Reject throw InvalidOperationException on a failed check, so the first failure ends the
 * whole run with its reason.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace HedDesktop
{
    /// <summary>
    /// All checks live in one entry point, RunAsync; the nested Fixture and FakeBroker exist only
    /// to support it.
    /// </summary>
    internal static class LiveTradingChecks
    {
        /// <summary>
        /// Assertion helper: when the condition is false it throws InvalidOperationException whose
        /// message is a fixed prefix plus the given reason.
        /// </summary>
        private static void Expect(bool value, string reason)
        {
            if (!value) throw new InvalidOperationException("真实执行本地检查: " + reason);
        }

        /// <summary>
        /// Passes only when the operation throws one of the four listed exception types. Any other
        /// exception propagates unchanged, and normal completion is turned into a failure.
        /// </summary>
        private static async Task Reject(Func<Task> operation, string reason)
        {
            try { await operation(); }
            catch (Exception e) when (e is InvalidOperationException
                or IOException or InvalidDataException or UnauthorizedAccessException) { return; }
            throw new InvalidOperationException("应拒绝: " + reason);
        }

        public static async Task RunAsync()
        {
            // The loop value is used both as the exit mode and as the first OpenAsync argument,
            // and mode % 2 gives 0, 1, 0. For example, mode 1 expects host direction 0 and hedge
            // direction 1. Send and close order is checked only for modes 1 and 2.
            for (int mode = 0; mode < 3; mode++)
            {
                using var f = new Fixture();
                f.Settings.ExitMode = mode;
                // These thresholds are expected back as EntryPoint 8 and ExitPoint 2 in the
                // reloaded history, so the record must keep the values captured at open time.
                f.Settings.Slot.EntryThreshold = 8;
                f.Settings.Slot.ProfitThreshold = 2;
                string result = await f.Session.OpenAsync(mode, mode % 2, .1, false);
                Expect(result.StartsWith("双边真实成交")
                    && f.Host.Sends == 1 && f.Hedge.Sends == 1,
                    "双边成交: " + result + " / " + string.Join(";", f.Session.PendingTrades.Select(p => p.Error)));
                SimPair opened = f.Session.Pairs.Single();
                Expect(f.Session.HistorySnapshot().Count == 0,
                    "未平仓配对不显示在历史");
                Expect(opened.Host.Direction == 1 - mode % 2
                    && opened.Hedge.Direction == mode % 2 && f.Quotes.Pairs.Count == 0,
                    "真实交易不走模拟账本");
                // The profit figures must come from the broker: the fake's ForecastProfit always
                // returns 123.45, and CurrentProfit is expected to match the value read from the
                // fake's open row.
                Expect(f.Session.CurrentProfit(opened.Host, true) == 3
                    && f.Session.ForecastProfit(opened.Host, new RecoveredHed.Core.QuoteFields(99, 100), true) == 123.45,
                    "平台利润委托");
                // Both fakes append to the same Trace list as name plus " send" or " close". The
                // first two entries are therefore the opening sends, and the entries after them
                // are the closes.
                if (mode == 1) Expect(f.Trace.Take(2).SequenceEqual(["H send", "E send"]), "主先发送");
                if (mode == 2) Expect(f.Trace.Take(2).SequenceEqual(["E send", "H send"]), "对冲先发送");
                result = await f.Session.CloseAsync(opened, false);
                Expect(result.Contains("已确认") && f.Session.Pairs.Single().Closed
                    && f.Host.Closes == 1 && f.Hedge.Closes == 1, "双边平仓");
                if (mode == 1) Expect(f.Trace.Skip(2).SequenceEqual(["H close", "E close"]), "主先平仓");
                if (mode == 2) Expect(f.Trace.Skip(2).SequenceEqual(["E close", "H close"]), "对冲先平仓");
                // Disposing and recreating the session over the same journal path simulates an
                // application restart.
                f.Reload();
                Expect(f.Session.Pairs.Single().Closed && !f.Session.HasPendingRecovery, "重启记录");
                LivePairRecord record = f.Session.HistorySnapshot().Single();
                Expect(record.EntryPoint == 8 && record.ExitPoint == 2
                    && record.CloseNote == "手动平仓"
                    && record.Host.Order?.Ticket == opened.Host.Ticket
                    && record.Hedge.Order?.Ticket == opened.Hedge.Ticket,
                    "历史保存开仓时点位、双端票号及平仓说明");
            }
            // Each kind sets up one condition under which OpenAsync must throw before either
            // broker is asked to send, for example a stale or future host timestamp or a netting
            // host that already holds a position.
            string[] disagreementKinds = ["permission", "stale", "future", "mixed", "identity", "same", "lots", "netting"];
            for (int i = 0; i < disagreementKinds.Length; i++)
            {
                string kind = disagreementKinds[i];
                using var f = new Fixture();
                if (kind == "permission") f.Host.Trading = new TradeCapability(false, "观摩");
                if (kind == "stale") f.Host.At = f.Now.AddSeconds(-10);
                if (kind == "future") f.Host.At = f.Now.AddSeconds(1);
                if (kind == "mixed") f.Settings.HedgeAccount.SimulationOnly = true;
                // The fake captured user 1 when it was built, so changing the setting afterwards
                // makes the configured account disagree with what the broker reports.
                if (kind == "identity") f.Settings.HostAccount.UserId = 99;
                if (kind == "same")
                {
                    // A copy is used so the hedge account is a separate object with the host's
                    // values; the identities are also made equal below.
                    f.Settings.HedgeAccount = f.Settings.Copy().HostAccount;
                    f.Hedge.Identity = f.Host.Identity;
                }
                // A limit of .01 lots is below the requested .1 lots, so the open must be refused.
                if (kind == "lots") f.Settings.HostAccount.LotLimit = .01M;
                if (kind == "netting") { f.Host.Netting = true; f.Host.Insert(0, .1, 9); }
                await Reject(() => f.Session.OpenAsync(0, 0, .1, false), kind);
                Expect(f.Host.Sends + f.Hedge.Sends == 0, "禁止条件不发单: " + kind);
            }
            using (var f = new Fixture())
            {
                // The hook runs after the host row is inserted, so the host leg has filled when
                // hedge permission is withdrawn. The session must then close that known leg
                // instead of sending the hedge.
                f.Host.AfterSend = () => f.Hedge.Trading = new TradeCapability(false, "模拟对冲权限撤回");
                string result = await f.Session.OpenAsync(1, 0, .1, false);
                Expect(f.Host.Sends == 1 && f.Hedge.Sends == 0
                    && f.Host.Closes == 1 && f.Session.Pairs.Single().Closed,
                    "对端从未发单时回滚已知成交腿");
            }
            using (var f = new Fixture())
            {
                // LostSend inserts the row and then throws, so the hedge did fill but its reply
                // was lost. The host must not be closed while the hedge outcome is unknown.
                f.Hedge.LostSend = true;
                string result = await f.Session.OpenAsync(0, 0, .1, false);
                Expect(f.Session.HasPendingRecovery && f.Host.Closes == 0,
                    "不明对冲回报不能盲目回滚");
                f.Reload();
                Expect(f.Session.HasPendingRecovery, "未决重启保留");
                // No Reject is used here, so OpenAsync must return a message rather than throw
                // while recovery is pending, and it must send nothing.
                result = await f.Session.OpenAsync(0, 0, .1, false);
                Expect(f.Host.Sends == 1 && f.Hedge.Sends == 1, "未决禁止重发");
                // Reconciliation has to find the hedge fill that was inserted despite the lost
                // reply and give the pair a positive hedge ticket.
                result = await f.Session.ReconcileAsync();
                Expect(!f.Session.HasPendingRecovery
                    && f.Session.Pairs.Single().Hedge.Ticket > 0, "按标识找回成交");
                // LostClose still moves the row to Closed before throwing. The broker state
                // therefore shows a close that the caller never saw confirmed, and a second
                // CloseAsync must not resend it.
                f.Host.LostClose = true;
                result = await f.Session.CloseAsync(f.Session.Pairs.Single());
                Expect(f.Session.HasPendingRecovery, "丢失平仓回报");
                result = await f.Session.CloseAsync(f.Session.Pairs.Single());
                Expect(f.Host.Closes == 1, "不明平仓不重发");
                // ReconcileAsync is expected to confirm the close through FindClosedAsync, which
                // looks in the fake's Closed table.
                result = await f.Session.ReconcileAsync();
                Expect(f.Session.Pairs.Single().Closed, "历史确认平仓");
            }
            using (var f = new Fixture())
            {
                // DropSend throws without inserting any row. With mode 1 the host leg goes first,
                // so the hedge leg must never be sent.
                f.Host.LostSend = true; f.Host.DropSend = true;
                string result = await f.Session.OpenAsync(1, 0, .1, false);
                Expect(f.Host.Sends == 1 && f.Hedge.Sends == 0 && f.Session.HasPendingRecovery,
                    "先发失败停止后腿");
                // A manual no-fill acknowledgement is the only step here that releases the pending
                // trade; afterwards the pair must read as closed.
                await f.Session.AcknowledgeNoFillAsync(f.Session.PendingTrades.Single());
                Expect(!f.Session.HasPendingRecovery && f.Session.Pairs.Single().Closed,
                    "人工确认无成交释放");
            }
            using (var f = new Fixture())
            {
                // Partial fills half the requested lots (.05 of .1). A no-fill acknowledgement
                // must be refused because a position exists, and CloseAsync must close the
                // quantity actually held.
                f.Hedge.Partial = true;
                string result = await f.Session.OpenAsync(0, 0, .1, false);
                Expect(f.Session.HasPendingRecovery, "部分成交阻止新单");
                await Reject(() => f.Session.AcknowledgeNoFillAsync(
                    f.Session.PendingTrades.Single()), "有持仓不能标记未成交");
                result = await f.Session.CloseAsync(f.Session.Pairs.Single());
                Expect(f.Session.Pairs.Single().Closed && !f.Session.HasPendingRecovery,
                    "部分成交可平掉实际数量");
            }
            using (var f = new Fixture())
            {
                f.Host.DropSend = true;
                string result = await f.Session.OpenAsync(1, 0, .1, false);
                // Changing the broker identity after a dropped send means the old pending ticket
                // belongs to another account, so reconciliation must refuse it.
                f.Host.Identity = "changed";
                await Reject(() => f.Session.ReconcileAsync(), "账户切换拒绝旧票号");
            }
            using (var f = new Fixture())
            {
                // The magic 2147483727 is 80 above int.MaxValue, while SendMarketAsync takes an
                // int magic. This checks that an external order with a long magic can still be
                // closed exactly.
                BrokerOrderRow external = f.Host.Insert(0, .2, 2147483727);
                string result = await f.Session.CloseSingleAsync(external, true);
                Expect(f.Host.Closes == 1 && f.Hedge.Closes == 0
                    && f.Session.Pairs.Single().Closed,
                    "外部单长标识精确平仓");
            }
            using (var f = new Fixture())
            {
                string result = await f.Session.OpenAsync(0, 0, .1, false);
                // Closing only the host leg leaves the hedge open, which must block new opens. The
                // following CloseAsync must then close the remaining leg.
                result = await f.Session.CloseSingleAsync(f.Host.Opened.Values.Single(), true);
                Expect(f.Session.HasPendingRecovery && f.Hedge.Closes == 0,
                    "单腿平仓后禁止新开仓");
                result = await f.Session.CloseAsync(f.Session.Pairs.Single());
                Expect(!f.Session.HasPendingRecovery, "处理剩余单腿");
            }
            using (var f = new Fixture())
            {
                f.Settings.EntryInterval = 0; f.Settings.HoldingSeconds = 0;
                f.Settings.DataFluctuation = 1; f.Settings.Slot.EntrySide = 1;
                f.Settings.Slot.EntryThreshold = 74;
                // The strategy reads time through the fixture clock, so assigning f.Now moves it.
                var strategy = new LocalAutomaticStrategy(f.Session, () => f.Now);
                f.Settings.SyncSeconds = 8;
                // With an 8 second sync window, an offset of 8 seconds plus one tick and an offset
                // of -9 seconds must both block entry. An offset of exactly -8 seconds must allow
                // it.
                string result = await strategy.TickAsync(f.Settings, TimeSpan.FromSeconds(8) + TimeSpan.FromTicks(1));
                Expect(f.Host.Sends == 0 && f.Hedge.Sends == 0,
                    "主端领先且超过同步窗口时不得开仓");
                result = await strategy.TickAsync(f.Settings, TimeSpan.FromSeconds(-9));
                Expect(f.Host.Sends == 0 && f.Hedge.Sends == 0,
                    "对冲端领先且超过同步窗口时不得开仓");
                result = await strategy.TickAsync(f.Settings, TimeSpan.FromSeconds(-8));
                Expect(f.Host.Sends == 1 && f.Hedge.Sends == 1
                    && f.Quotes.Pairs.Count == 0, "自动策略走真实执行接口");
                // Without an offset the tick sees the pair just opened and must not enter again.
                result = await strategy.TickAsync(f.Settings);
                Expect(f.Host.Sends == 1, "已有持仓不重复进单");
            }
            using (var f = new Fixture())
            {
                // The fake snapshot reports 1000. A threshold equal to it must block, and no
                // journal file may be written for the refused intent. A threshold of 999 lets the
                // check pass.
                f.Settings.HostMargin = 1000;
                string result = await f.Session.OpenAsync(0, 0, .1, false);
                Expect(result.Contains("主端可用保证金") && f.Host.Sends + f.Hedge.Sends == 0
                    && !File.Exists(f.Path),
                    "主端保证金等于门槛不得发单或写入交易意图");
                f.Settings.HostMargin = 999; f.Settings.HedgeMargin = 1001;
                result = await f.Session.OpenAsync(0, 0, .1, false);
                Expect(result.Contains("对冲端可用保证金") && f.Host.Sends + f.Hedge.Sends == 0,
                    "对冲端保证金低于门槛不得发单");
                f.Settings.HedgeMargin = 999;
                result = await f.Session.OpenAsync(0, 0, .1, false);
                Expect(f.Host.Sends == 1 && f.Hedge.Sends == 1,
                    "两端保证金超过门槛时应继续开仓");
            }
            using (var f = new Fixture())
            {
                // With the host in unit mode 1 and automatic lots, the expected lot size of 1.12
                // comes from the lower equity after conversion with half-to-even rounding. A
                // LotLimit of 1 is below that, so the first open must be refused.
                f.Settings.HostAccount.UnitMode = 1;
                f.Settings.HostMargin = 9;
                f.Host.Equity = 112500; f.Hedge.Equity = 2000;
                f.Settings.Slot.AutomaticLots = true;
                f.Settings.Slot.Volume = 0;
                f.Settings.UnitsPerLot = 1000;
                f.Settings.HostAccount.LotLimit = 1;
                await Reject(() => f.Session.OpenAsync(0, 0, 0, false),
                    "自动手数仍受账户上限限制");
                Expect(f.Host.Sends + f.Hedge.Sends == 0, "超限自动手数不得发单");
                // A LotLimit of 0 lifts the limit here, so the same sizing may now send.
                f.Settings.HostAccount.LotLimit = 0;
                string result = await f.Session.OpenAsync(0, 0, 0, false);
                Expect(f.Session.Pairs[^1].Host.Lots == 1.12 && f.Session.Pairs[^1].Hedge.Lots == 1.12,
                    "按折算后较低净值和偶数舍入计算双端手数");
                // One unit per lot yields a very large size, which must be capped at 20 lots. Zero
                // units per lot falls back to the manual .3 passed in.
                f.Settings.UnitsPerLot = 1;
                result = await f.Session.OpenAsync(0, 0, 0, false);
                Expect(f.Session.Pairs[^1].Host.Lots == 20, "自动手数封顶20");
                f.Settings.UnitsPerLot = 0;
                result = await f.Session.OpenAsync(0, 0, .3, false);
                Expect(f.Session.Pairs[^1].Host.Lots == .3, "每手U数为零时使用手动手数");
            }
            using (var f = new Fixture())
            {
                // Restamps both fakes and the quote session at the current clock so ticks do not
                // see stale data after time is advanced.
                void ApplyQuotes()
                {
                    f.Host.At = f.Hedge.At = f.Now;
                    f.Quotes.UseQuotes(
                        new RecoveredHed.Core.QuoteFields(101, 101.25),
                        new RecoveredHed.Core.QuoteFields(100, 100.25),
                        f.Now,
                        false);
                }
                // The fake always opens rows at price 100, so fills differ from the quotes used
                // here by more than the .5 slippage tolerance and every attempt counts as a
                // slippage breach.
                f.Settings.Slippage = .5M; f.Settings.SlippagePause = 1;
                f.Settings.Slot.EntrySide = 2; f.Settings.Slot.EntryThreshold = 74;
                var strategy = new LocalAutomaticStrategy(f.Session, () => f.Now);
                // Each attempt opens and closes a pair, then checks that 59 seconds later no new
                // order is sent. One more second then allows the next attempt. The third
                // consecutive breach stops the strategy.
                for (int attempt = 1; attempt <= 3; attempt++)
                {
                    ApplyQuotes();
                    string result = await strategy.TickAsync(f.Settings);
                    Expect(f.Host.Sends == attempt && f.Hedge.Sends == attempt
                        && strategy.StoppedBySlippage == (attempt == 3),
                        "单端连续三次滑点超限才停止策略");
                    Expect(result?.Contains(attempt == 3 ? "自动策略已停止" : "暂停新开仓") == true,
                        "缺少滑点处理结果");
                    result = await f.Session.CloseAsync(f.Session.Pairs[^1]);
                    f.Now = f.Now.AddSeconds(59);
                    ApplyQuotes();
                    result = await strategy.TickAsync(f.Settings);
                    Expect(f.Host.Sends == attempt, "滑点暂停结束前不得重新自动进单");
                    f.Now = f.Now.AddSeconds(1);
                }
                ApplyQuotes();
                string stopped = await strategy.TickAsync(f.Settings);
                Expect(f.Host.Sends == 3, "滑点停机后不得自行重启");
                // Restart must clear both the stopped state and the consecutive-breach count, so
                // the fourth send succeeds and StoppedBySlippage reads false.
                strategy.Restart();
                string restarted = await strategy.TickAsync(f.Settings);
                Expect(f.Host.Sends == 4 && !strategy.StoppedBySlippage,
                    "重新启动后滑点连续计数未清零");
            }
            using (var f = new Fixture())
            {
                // Two pairs are opened directly. The clock's time of day is 12:00, which equals
                // OpenEnd, so it sits at the end of the run window.
                string result = await f.Session.OpenAsync(0, 0, .1, false);
                result = await f.Session.OpenAsync(0, 0, .1, false);
                var strategy = new LocalAutomaticStrategy(f.Session, () => f.Now);
                f.Settings.OpenStart = "08:00"; f.Settings.OpenEnd = "12:00";
                result = await strategy.TickAsync(f.Settings);
                Expect(f.Host.Closes == 0 && f.Hedge.Closes == 0,
                    "关闭自动清仓时保留时段外持仓");
                // Once auto-clear is on, an unparsable end time must close nothing. A valid end
                // closes one pair per tick and opens no new pairs.
                f.Settings.AutoClear = true; f.Settings.OpenEnd = "bad";
                result = await strategy.TickAsync(f.Settings);
                Expect(f.Host.Closes == 0 && f.Hedge.Closes == 0, "无效时间不得触发清仓");
                f.Settings.OpenEnd = "12:00";
                result = await strategy.TickAsync(f.Settings);
                Expect(f.Session.Pairs.Count(pair => pair.Closed) == 1, "运行窗口结束时清理第一组持仓");
                result = await strategy.TickAsync(f.Settings);
                Expect(f.Session.Pairs.All(pair => pair.Closed)
                    && f.Host.Sends == 2 && f.Hedge.Sends == 2, "时段外继续清理其余配对，禁止新开仓");
            }
            using (var f = new Fixture())
            {
                // The constructor runs inside Task.Run so its exception surfaces as a faulted task
                // that Reject can await. A second session on the same journal must fail while the
                // first holds it.
                await Reject(() => Task.Run(() =>
                {
                    using LiveTradingSession duplicate = f.NewSession();
                }), "独占交易记录");
                // A directory at the journal path makes writing the journal fail. The open must
                // throw before any send and leave the session not Ready.
                Directory.CreateDirectory(f.Path);
                await Reject(() => f.Session.OpenAsync(0, 0, .1, false),
                    "记录无法落盘");
                Expect(f.Host.Sends + f.Hedge.Sends == 0 && !f.Session.Ready,
                    "落盘失败不发单");
                Directory.Delete(f.Path);
            }
        }

        /// <summary>
        /// Owns one scenario's clock, settings, fakes, quote session and temporary journal
        /// directory, and disposes all of them together.
        /// </summary>
        private sealed class Fixture : IDisposable
        {
            public readonly FakeBroker Host;
            public readonly FakeBroker Hedge;
            public readonly SimulationSession Quotes;
            public LiveTradingSession Session;
            /// <summary>
            /// A new GUID per fixture keeps journal directories from colliding between scenarios.
            /// </summary>
            private readonly string directory = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                "hed-live-check-" + Guid.NewGuid().ToString("N"));
            public string Path => System.IO.Path.Combine(directory, "journal.json");
            /// <summary>
            /// Every clock lambda reads this field, so scenarios move time simply by assigning to
            /// it.
            /// </summary>
            public DateTime Now = new(2026, 11, 9, 12, 0, 0);
            public readonly DesktopSettings Settings = new();
            public readonly List<string> Trace = [];
            public Fixture()
            {
                // Both accounts are marked live, with distinct user ids and servers, so the two
                // fakes get different execution identities.
                Settings.HostAccount.SimulationOnly = Settings.HedgeAccount.SimulationOnly = false;
                Settings.HostAccount.UserId = 1; Settings.HedgeAccount.UserId = 2;
                Settings.HostAccount.Server = "H"; Settings.HedgeAccount.Server = "E";
                Settings.HostSymbol = Settings.HedgeSymbol = "XAUUSD";
                Settings.Slot.Volume = .1M;
                // The live session is handed this quote session. The checks require its Pairs to
                // stay empty, showing live trades never enter the simulated ledger.
                Quotes = new SimulationSession(Settings, () => Now, null);
                Quotes.UseQuotes(
                    new RecoveredHed.Core.QuoteFields(101, 101.25),
                    new RecoveredHed.Core.QuoteFields(100, 100.25),
                    Now, false);
                Host = new FakeBroker(Settings.HostAccount, () => Now, Trace, "H");
                Hedge = new FakeBroker(Settings.HedgeAccount, () => Now, Trace, "E");
                Session = NewSession();
            }
            /// <summary>
            /// Settings and brokers are passed as factories, so changes made after construction,
            /// including replaced account objects, are seen by the session.
            /// </summary>
            public LiveTradingSession NewSession() => new(
                Quotes, () => Settings, () => Host, () => Hedge, Path, () => Now);
            public void Reload()
            {
                Session.Dispose();
                Session = NewSession();
            }
            /// <summary>
            /// Cleanup is not recursive: files go first, then subdirectories, which must already be
            /// empty, and then the directory itself.
            /// </summary>
            public void Dispose()
            {
                Session.Dispose();
                foreach (string file in Directory.EnumerateFiles(directory)) File.Delete(file);
                foreach (string child in Directory.EnumerateDirectories(directory)) Directory.Delete(child);
                Directory.Delete(directory);
            }
        }

        /// <summary>
        /// In-memory broker that counts sends and closes, records them in the shared trace, and can
        /// simulate lost replies, dropped or partial sends, and a callback after sending.
        /// </summary>
        private sealed class FakeBroker : IExecutionBroker
        {
            private readonly decimal user;
            private readonly Func<DateTime> clock;
            private readonly List<string> trace;
            private readonly string name;
            /// <summary>
            /// Pre-incremented in Insert, so the first ticket is 101.
            /// </summary>
            private long next = 100;
            public DateTime At;
            public TradeCapability Trading { get; set; } = new(true, "可交易");
            public string Identity { get; set; }
            public bool Netting { get; set; }
            public int Sends;
            public int Closes;
            public bool LostSend, DropSend, LostClose, Partial;
            public Action AfterSend;
            public readonly Dictionary<long, BrokerOrderRow> Opened = [];
            public readonly Dictionary<long, BrokerOrderRow> Closed = [];
            public FakeBroker(AccountSettings account, Func<DateTime> clock, List<string> trace, string name)
            {
                // Identity and user are fixed from the account at construction, so later settings
                // edits do not change what the fake reports.
                Identity = BrokerConnection.ExecutionIdentity(account);
                user = account.UserId;
                this.clock = clock;
                this.trace = trace;
                this.name = name;
                // Snapshot reports this time; scenarios move it back or forward to make the host
                // look stale or from the future.
                At = clock();
            }
            public BrokerSnapshot Snapshot => new(true, user, 1000, 0, 1000, 0,
                new RecoveredHed.Core.QuoteFields(100, 100.25), At, "", 0, Equity);
            public double Equity = 1000;
            public BrokerOrdersSnapshot OrdersSnapshot => new(true,
                Opened.Values.ToArray(), clock(), "");
            public Task<IReadOnlyList<BrokerOrderRow>> ReadOpenedAsync()
                => Task.FromResult<IReadOnlyList<BrokerOrderRow>>(Opened.Values.ToArray());
            /// <summary>
            /// Adds an open row with the given magic; the netting and external-order checks also
            /// use it to plant positions.
            /// </summary>
            public BrokerOrderRow Insert(int direction, double lots, long magic)
            {
                var row = new BrokerOrderRow(1, user, ++next, "XAUUSD", direction, lots,
                    clock(), 100, null, 0, 3, 0, 0, 0, "USD", "") { Magic = magic };
                Opened.Add(row.Ticket, row);
                return row;
            }
            /// <summary>
            /// Sends is counted before any failure. With DropSend nothing is inserted; with
            /// LostSend alone the row exists but the caller still gets an IOException. AfterSend
            /// runs in between.
            /// </summary>
            public Task<BrokerOrderRow> SendMarketAsync(string symbol, int direction,
                double lots, int magic, string comment)
            {
                Sends++; trace.Add(name + " send");
                BrokerOrderRow row = DropSend ? null : Insert(direction, Partial ? lots / 2 : lots, magic);
                AfterSend?.Invoke();
                if (LostSend || DropSend) throw new IOException("fake lost send reply");
                return Task.FromResult(row);
            }
            /// <summary>
            /// The row is moved to Closed before a LostClose exception is thrown, so the broker has
            /// closed it even though the caller sees a failure.
            /// </summary>
            public Task<BrokerOrderRow> CloseMarketAsync(BrokerOrderRow expected)
            {
                Closes++; trace.Add(name + " close");
                Opened.Remove(expected.Ticket);
                BrokerOrderRow closed = expected with { CloseTime = clock(), ClosePrice = 101 };
                Closed[closed.Ticket] = closed;
                if (LostClose) throw new IOException("fake lost close reply");
                return Task.FromResult(closed);
            }
            /// <summary>
            /// Matches by ticket, or by magic only when the ticket is 0, because &amp;&amp; binds
            /// tighter than ||. SingleOrDefault throws if more than one closed row matches.
            /// </summary>
            public Task<BrokerOrderRow> FindClosedAsync(long ticket, long magic, string symbol, DateTime since)
                => Task.FromResult(Closed.Values.SingleOrDefault(o => o.Symbol == symbol
                    && (o.Ticket == ticket || ticket == 0 && o.Magic == magic)));
            public double ForecastProfit(string symbol, double openPrice,
                RecoveredHed.Core.QuoteFields quote, double lots, int direction) => 123.45;
            /// <summary>
            /// Reads the profit stored in the open row; a ticket that is no longer open throws
            /// KeyNotFoundException.
            /// </summary>
            public double ReadMarketProfit(BrokerOrderRow expected) => Opened[expected.Ticket].Profit;
        }
    }
}
