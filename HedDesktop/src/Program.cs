/*
 * Runs the desktop hedging app, or, when given "--self-check", runs a chain of offline checks and
 * writes the verdict to self-check-result.txt beside the executable. The normal path takes a
 * per-data-directory single-instance lease, shows the license activation dialog when one is
 * required, and then runs the main window. The check path awaits CheckSessionAsync, which calls
 * the imported check suites and the local checks below in a fixed order. The first exception stops
 * the chain and becomes the FAIL line. Temporary files go under the system temp folder and are
 * deleted in finally blocks, so a failed check does not leave them behind.
 */
using System.Reflection;
using LiteDB;
using RecoveredHed.Core;

namespace HedDesktop;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        if (args.Contains("--self-check"))
        {
            // "RUNNING" is written first, so a run that crashes or is killed leaves that word in
            // the file rather than an older verdict.
            var result = Path.Combine(AppContext.BaseDirectory, "self-check-result.txt");
            File.WriteAllText(result, "RUNNING");
            try
            {
                CheckSessionAsync().GetAwaiter().GetResult();
                // The version comes from the trading API assembly's informational version
                // attribute. If the attribute is missing, the throw lands in the catch below and
                // the run is reported as FAIL.
                var apiVersion = typeof(mtapi.mt5.MT5API).Assembly
                    .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                    ?? throw new InvalidOperationException("MT5 API 版本信息缺失。");
                File.WriteAllText(result, $"PASS - Windows release {SoftwareUpdate.LocalVersion}, software update policy, MT5 API {apiVersion}.");
                File.AppendAllText(result, "\nPASS - integrated license response and expiry/offline policy; actual SDK tick buffer: 2,001 simultaneous same-price ticks retained, concurrent ordering, no 500ms evaluation gate, receive during pending requests, stale/source-epoch guards, visible overflow stop and OHLC batch extrema. No live market or broker execution tested.");
            }
            catch (Exception error)
            {
                // Only the exception type and message are kept. ExitCode 1 lets scripts detect
                // failure without reading the file.
                File.WriteAllText(result, $"FAIL - {error.GetType().Name}: {error.Message}");
                Environment.ExitCode = 1;
            }
            // Returning here keeps the self-check from ever initializing WinForms or touching the
            // shared data directory.
            return;
        }
        ApplicationConfiguration.Initialize();
        // The directory must exist before the lease, because TryAcquire places its lock under this
        // path.
        Directory.CreateDirectory(EditionStorage.DataDirectory);
        // A null lease means another process holds it. The lease is disposed when Main returns,
        // which is after Application.Run ends.
        using var instance = SingleInstanceLease.TryAcquire(EditionStorage.DataDirectory);
        if (instance is null)
        {
            // The message box is shown only when the running instance could not be signalled.
            if (!SingleInstanceLease.SignalExisting(EditionStorage.DataDirectory))
                MessageBox.Show("顺水鱼对冲已运行，请切换到已打开的窗口。", EvtetorApplication.ProductName);
            return;
        }
        if (LicenseRuntime.Required)
            using (var activation = new LicenseActivationWindow())
            {
                // The lease is attached to whichever window is showing at the moment: first the
                // activation dialog, then the main window.
                instance.Attach(activation);
                // Cancelling or closing the activation dialog without OK ends the app before any
                // main window is created.
                if (activation.ShowDialog() != DialogResult.OK) return;
            }
        var window = new MainWindow();
        try
        {
            // The finally disposes the main window even if Attach or the message loop throws.
            instance.Attach(window);
            Application.Run(window);
        }
        finally { window.Dispose(); }
    }

    private sealed record LoginProbeRequest(AccountSettings Account, string Password, string Symbol);

    /// <summary>
    /// Builds a throwaway LiteDB file with the same collection and field names as the legacy pair
    /// history and checks that OriginalPairHistory.Read maps one row correctly. The expected
    /// mapping is: PayType 1 becomes "Buy", BuyPoint becomes Entry, HostOrderID becomes HostTicket
    /// and RatioOrderID becomes HedgeTicket.
    /// </summary>
    private static void CheckOriginalHistory()
    {
        var path = Path.Combine(Path.GetTempPath(), $"hed-history-{Guid.NewGuid():N}.dat");
        var day = new DateTime(2026, 8, 14);
        try
        {
            using (var db = new LiteDatabase(path))
            {
                var orders = db.GetCollection("history_Order", BsonAutoId.ObjectId);
                orders.Insert(new BsonDocument
                {
                    ["UpTime"] = day.AddHours(13),
                    ["Symbol"] = "XAUUSD",
                    ["PayType"] = 1,
                    ["HostOrderID"] = 25114237782L,
                    ["RatioOrderID"] = 84022686L,
                    ["volume"] = 0.01,
                    ["Datum"] = 8.0,
                    ["BuyPoint"] = 4.0,
                    ["SellPoint"] = 0.0,
                    ["Profit"] = 0.28,
                    ["text"] = "盈利平仓"
                });
                // This second document sits exactly on the end bound and carries only time and
                // symbol. Single() below fails unless Read leaves it out.
                orders.Insert(new BsonDocument { ["UpTime"] = day.AddDays(1), ["Symbol"] = "XAUUSD" });
            }
            var row = OriginalPairHistory.Read(path, day, day.AddDays(1)).Single();
            if (row.HostTicket != 25114237782L || row.HedgeTicket != 84022686L
                || row.Direction != "Buy" || row.Time != day.AddHours(13)
                || row.Profit != 0.28 || row.Entry != 4 || row.Note != "盈利平仓")
                throw new InvalidDataException("原版历史日期或字段读取错误");
        }
        finally { File.Delete(path); }
    }

    /// <summary>
    /// Order matters only in that the first failing check ends the run. The simulation block that
    /// follows checks that each of the three exit modes opens a pair with opposite leg directions
    /// and closes it. The trace must be H then G for modes 0 and 1, and G then H for mode 2.
    /// </summary>
    private static async Task CheckSessionAsync()
    {
        LicenseRuntime.CheckPolicy();
        await LicenseResponseChecks.RunAsync();
        SoftwareUpdate.CheckPolicy();
        await RealTickChecks.RunAsync();
        SingleInstanceLease.Check();
        await CheckSpreadSettingsAsync();
        CheckBrokerDirectory();
        CheckBrokerHealth();
        BrokerOrderChecks.Run();
        CheckOriginalHistory();
        await LiveTradingChecks.RunAsync();
        await LocalAutomaticChecks.RunAsync();
        await SimulationRecoveryChecks.RunAsync();
        await LocalQuoteChecks.RunAsync();
        await LocalPointChecks.RunAsync();
        await LocalProfitChecks.RunAsync();
        await LocalAutomaticExitChecks.RunAsync();
        await CheckBrokerCancellationAsync();
        var session = new SimulationSession();
        session.AdvanceQuote();
        for (var mode = 0; mode < 3; mode++)
        {
            session.ApplySettings(new DesktopSettings { ExitMode = mode });
            // The mode index doubles as entry mode, and mode % 2 gives direction: 0, 1, 0. Each
            // check reads Pairs[0] as the pair just opened.
            await session.OpenAsync(mode, mode % 2, 0.1);
            var pair = session.Pairs[0];
            if (pair.Host.Direction == pair.Hedge.Direction || pair.Closed)
                throw new InvalidOperationException("模拟开仓检查失败");
            await session.CloseAsync(pair);
            if (!session.Pairs[0].Closed)
                throw new InvalidOperationException("模拟平仓检查失败");
            if (!session.LastCloseTrace.SequenceEqual(mode == 2 ? ["G", "H"] : ["H", "G"]))
                throw new InvalidOperationException("出单模式未进入桌面模拟平仓顺序");
        }
        await session.OpenAsync(0, 0, 0.1);
        var guarded = session.Pairs[0];
        // The true argument asks for a profit-gated close. A fresh pair is expected to stay open
        // with an empty trace, meaning no leg was sent to close.
        await session.CloseAsync(guarded, true);
        if (session.Pairs[0].Closed || session.LastCloseTrace.Count != 0)
            throw new InvalidOperationException("盈利平仓门控未阻止非盈利配对");
        // Closes the guarded pair normally, so the rollback check below starts with no open pair.
        await session.CloseAsync(guarded);
        var pairCount = session.Pairs.Count;
        // The extra true drives the single-leg path. Success means no pair was added, the reply
        // reports rollback completion, and the host rollback booked a loss.
        var result = await session.OpenAsync(0, 0, 0.1, true);
        if (pairCount != session.Pairs.Count || !result.Contains("回滚完成")
            || session.HostRollbackProfit >= 0)
            throw new InvalidOperationException("模拟单腿回滚检查失败");

        var settingsPath = Path.Combine(Path.GetTempPath(), "hed-settings-check-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            // Modifying a Copy and then checking that original.Symbol is still the default proves
            // the copy does not share state with its source.
            var original = new DesktopSettings();
            var configured = original.Copy();
            configured.Symbol = "GOLD";
            configured.HostSymbol = "GOLD.a";
            configured.HostAccount.Platform = 1;
            configured.HostAccount.LotLimit = 0.05m;
            configured.Slot.Volume = 0.1m;
            configured.Slot.EntrySide = 3;
            configured.SmartPrediction = false;
            configured.EntryStart = "09:30";
            configured.Save(settingsPath);
            var loaded = DesktopSettings.Load(settingsPath);
            if (original.Symbol != "XAUUSD" || loaded.Symbol != "GOLD"
                || loaded.HostSymbol != "GOLD.a" || loaded.HostAccount.Platform != 1
                || loaded.HostAccount.LotLimit != 0.05m || loaded.Slot.Volume != 0.1m
                || loaded.Slot.EntrySide != 3 || loaded.SmartPrediction || loaded.EntryStart != "09:30")
                throw new InvalidOperationException("配置保存或草稿隔离检查失败");

            var configuredSession = new SimulationSession(loaded);
            configuredSession.AdvanceQuote();
            // A 0.1 lot request against a 0.05 account limit must be refused before any pair
            // exists.
            var limited = await configuredSession.OpenAsync(0, 0, 0.1);
            if (configuredSession.Pairs.Count != 0 || !limited.Contains("手数上限"))
                throw new InvalidOperationException("账户手数上限检查失败");
            // The session was built from this same loaded object, so the check expects the cleared
            // limit to take effect. Zero lifts the limit.
            loaded.HostAccount.LotLimit = 0;
            await configuredSession.OpenAsync(0, 0, 0.1);
            // The pair keeps the pair-level Symbol while the host leg uses HostSymbol. Platform 1
            // must map to the enum member checked here.
            if (configuredSession.Pairs[0].Symbol != "GOLD"
                || configuredSession.Pairs[0].Host.Symbol != "GOLD.a"
                || configuredSession.Pairs[0].Host.Platform != OrderPlatform.Mt5)
                throw new InvalidOperationException("品种和平台设置未进入模拟下单路径");
            await configuredSession.CloseAsync(configuredSession.Pairs[0]);
            if (!configuredSession.Pairs[0].Closed
                || configuredSession.Pairs[0].Host.ClosedAt is null)
                throw new InvalidOperationException("历史平仓时间检查失败");
        }
        finally { if (File.Exists(settingsPath)) File.Delete(settingsPath); }

        var historyDirectory = Directory.CreateTempSubdirectory("hed-chart-check-");
        var historyPath = Path.Combine(historyDirectory.FullName, "history.dat");
        var openedAt = new DateTime(2026, 11, 7, 9, 30, 0, DateTimeKind.Local);
        try
        {
            // These five ticks fall in two minutes. The first four (0, 10, 20 and 59 seconds) form
            // one candle, and the one at 60 seconds starts the next.
            using (var writer = new SpreadHistoryStore(historyPath))
            {
                writer.Record("XAUUSD", openedAt, new SpreadFields(-10, 5));
                writer.Record("XAUUSD", openedAt.AddSeconds(10), new SpreadFields(-4, -2));
                writer.Record("XAUUSD", openedAt.AddSeconds(20), new SpreadFields(-20, 12));
                writer.Record("XAUUSD", openedAt.AddSeconds(59), new SpreadFields(-8, 3));
                writer.Record("XAUUSD", openedAt.AddMinutes(1), new SpreadFields(1, 2));
            }
            using (var reader = new SpreadHistoryStore(historyPath))
            {
                // A new store on the same file proves the data persisted. For the first minute,
                // ask is expected to read open -10, high -4, low -20, close -8, and bid to read
                // open 5, high 12, low -2, close 3. Loads for the next day or another symbol must
                // return nothing.
                var candles = reader.Load("XAUUSD", openedAt);
                if (candles.Count != 2 || candles[0].Ask.Open != -10 || candles[0].Ask.High != -4
                    || candles[0].Ask.Low != -20 || candles[0].Ask.Close != -8 || candles[0].Bid.Open != 5
                    || candles[0].Bid.High != 12 || candles[0].Bid.Low != -2 || candles[0].Bid.Close != 3
                    || reader.Load("XAUUSD", openedAt.AddDays(1)).Count != 0
                    || reader.Load("OTHER", openedAt).Count != 0)
                    throw new InvalidOperationException("分钟 K 线聚合、重启读取或日期品种筛选检查失败");
                // A tick at 45 seconds, recorded after reopening, must merge into the stored
                // minute. The open stays -10 while the low drops to -30 and the bid high rises to
                // 20.
                reader.Record("XAUUSD", openedAt.AddSeconds(45), new SpreadFields(-30, 20));
                candles = reader.Load("XAUUSD", openedAt);
                if (candles[0].Ask.Open != -10 || candles[0].Ask.Low != -30 || candles[0].Bid.High != 20)
                    throw new InvalidOperationException("重启后同一分钟合并检查失败");
            }
        }
        finally
        {
            foreach (var file in historyDirectory.EnumerateFiles()) file.Delete();
            historyDirectory.Delete();
        }

        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "self-check-result.txt"),
            "PASS - real execution with deterministic fake brokers only: paired send/close schedules, lost send/close replies without resend, partial fills, journal restart and exclusive lock, write-before-send failure, account identity and permission guards, stale quotes, same-account and netting guards, manual no-fill acknowledgement, exact-ticket single close, long expert IDs, residual-leg blocking, SDK profit delegation and shared automatic strategy routing. No network trading tested.\n"
            + "PASS - simulation ledger and recovery: three close schedules, lost replies, reconnect backoff, orphan rollback, exhausted retries and entry blocking; quote history retention, width limits, fluctuation entry filters, manual point exits, nonzero fees, paired-fill automatic exit points, dynamic thresholds, historical profit forecasts and source isolation; local automatic entry/profit/loss cycles, running/entry time windows and recovery-cycle completion, strict cooldown and holding boundaries, real-mode guard, broker order mapping, partial-close retention, history date boundaries, partial-response flags, broker health invalidation and recovery, quote freshness, broker directory persistence and endpoint validation, close modes and profit guard, configured spread scaling and offsets, paired opening differences, invalid digits, trading simulation, saved settings, lot limits, history timestamps, minute OHLC, restart persistence, and date/symbol filtering");
    }
    /// <summary>
    /// Feeds BrokerHealth.Refresh a series of snapshots and account readers to check how state is
    /// dropped and restored. A disconnect or read failure must clear the quote, and a later
    /// successful read must not bring the old quote back.
    /// </summary>
    private static void CheckBrokerHealth()
    {
        var connectedAt = new DateTime(2026, 11, 7, 12, 0, 0);
        var previous = new BrokerSnapshot(true, 1, 100, 2, 90, 0, new QuoteFields(10, 11), connectedAt);
        // The reader throws if it is invoked, so this passes only if a disconnected refresh never
        // reads the account.
        var disconnected = BrokerHealth.Refresh(previous, false, () => throw new Exception("must not read disconnected account"));
        if (disconnected.Connected || disconnected.Quote.HasValue || disconnected.QuoteReceivedAt.HasValue)
            throw new InvalidOperationException("断线后仍保留有效连接或报价");

        var readFailure = BrokerHealth.Refresh(previous, true,
            () => throw new IOException("private SDK detail"));
        // The error text must name the exception type but must not carry the exception message.
        if (readFailure.Connected || readFailure.Quote.HasValue
            || !readFailure.Error.Contains(nameof(IOException)) || readFailure.Error.Contains("private SDK detail"))
            throw new InvalidOperationException("账户读取异常未清除旧状态，或泄漏未脱敏 SDK 信息");

        var restored = BrokerHealth.Refresh(readFailure, true,
            () => new BrokerAccountValues(-50, 0, -3, -60), "订阅警告");
        // A negative balance still counts as a valid reading. The extra warning argument becomes
        // the Error text, and the quote stays empty until a new one arrives.
        if (!restored.Connected || restored.Balance != -50 || restored.Quote.HasValue
            || restored.Error != "订阅警告")
            throw new InvalidOperationException("恢复状态不正确，或复活了旧报价");
        restored = BrokerHealth.Refresh(restored, true,
            () => new BrokerAccountValues(100, 0, 0, 100));
        // A refresh without a warning resets Error to empty. The status must say it is waiting,
        // because no quote has arrived since the failure.
        if (restored.Error != "" || !BrokerHealth.QuoteStatus(restored, connectedAt).Contains("等待"))
            throw new InvalidOperationException("健康状态恢复后未更新提示");

        // Any non-finite account amount must be treated like a failed read, not as a connected
        // state.
        foreach (var invalid in new[] { double.NaN, double.PositiveInfinity, double.NegativeInfinity })
        {
            var corrupted = BrokerHealth.Refresh(previous, true,
                () => new BrokerAccountValues(invalid, 0, 0, 1));
            if (corrupted.Connected || corrupted.Quote.HasValue)
                throw new InvalidOperationException("无效账户金额被当作正常状态");
        }

        // Quote freshness cuts off at 10 seconds: a quote 9 seconds old still counts as updating,
        // and one 10 seconds old does not.
        if (!BrokerHealth.QuoteStatus(previous, connectedAt.AddSeconds(9)).Contains("报价更新")
            || !BrokerHealth.QuoteStatus(previous, connectedAt.AddSeconds(10)).Contains("未更新")
            || !BrokerHealth.QuoteStatus(disconnected, connectedAt).Contains("不可用"))
            throw new InvalidOperationException("报价过期边界或断线提示不正确");
    }

    /// <summary>
    /// Checks that BrokerDirectory saves servers to JSON, replaces an entry on re-save, keeps
    /// platforms apart, and validates endpoint strings.
    /// </summary>
    private static void CheckBrokerDirectory()
    {
        var directory = Directory.CreateTempSubdirectory("hed-brokers-check-");
        var file = Path.Combine(directory.FullName, "servers.json");
        try
        {
            var store = new BrokerDirectory(file);
            store.Save(new BrokerServer(1, "Test company", "Test-Demo", ["127.0.0.1:443"]));
            // Same platform and name as the previous save, so it replaces that entry. That is why
            // the reloaded list holds 2 servers and the first endpoint is localhost:1950.
            store.Save(new BrokerServer(1, "Test company", "Test-Demo", ["localhost:1950"]));
            // Platform 0 with the same name must be kept as a separate entry.
            store.Save(new BrokerServer(0, "Test company", "Test-Demo", ["[::1]:443"]));
            var restored = new BrokerDirectory(file);
            if (restored.Servers.Count != 2 || restored.Servers[0].Endpoints[0] != "localhost:1950"
                || BrokerDirectory.ParseEndpoint("[::1]:443").Port != 443)
                throw new InvalidOperationException("平台目录更新、重启读取或平台隔离检查失败");

            // Each of these must raise InvalidDataException: no port, port 0, port 65536, embedded
            // credentials, and a trailing path. Any other exception type, including the one thrown
            // on acceptance, escapes and fails the run.
            foreach (var invalid in new[] { "missing-port", "host:0", "host:65536", "user:secret@host:443", "host:443/path" })
                try { BrokerDirectory.ParseEndpoint(invalid); throw new InvalidOperationException("无效服务器地址被接受"); }
                catch (InvalidDataException) { }
            if (File.ReadAllText(file).Contains("Password", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("平台目录不应包含密码字段");
        }
        finally
        {
            foreach (var entry in directory.EnumerateFiles()) entry.Delete();
            directory.Delete();
        }
    }

    /// <summary>
    /// Uses a loopback listener that accepts the TCP connection but never answers, so the broker
    /// handshake cannot finish. Cancelling the token must then end ConnectAsync with
    /// OperationCanceledException.
    /// </summary>
    private static async Task CheckBrokerCancellationAsync()
    {
        // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            using var cancellation = new CancellationTokenSource();
            var connecting = BrokerConnection.ConnectAsync(
                new AccountSettings { Platform = 1, UserId = 1, Endpoints = [$"127.0.0.1:{port}"] },
                "local-self-check", "TEST", cancellation.Token);
            // Waiting for the accept makes sure cancellation happens after the socket connects,
            // that is, while the handshake is pending.
            using var accepted = await listener.AcceptTcpClientAsync()
                .WaitAsync(TimeSpan.FromSeconds(3));
            cancellation.Cancel();
            try
            {
                // A timeout here surfaces as TimeoutException, which is not caught and so fails
                // the run.
                using var unfinished = await connecting.WaitAsync(TimeSpan.FromSeconds(2));
                throw new InvalidOperationException("未完成握手的账户连接被错误标记为成功");
            }
            catch (OperationCanceledException) { return; }
        }
        finally { listener.Stop(); }
    }
    /// <summary>
    /// Checks SpreadConfiguration against worked quotes and logs every configuration tried, with
    /// its exact result bits, to spread-check-vectors.json. Quotes are read as (bid, ask). By
    /// default First is host bid minus hedge ask and Second is hedge bid minus host ask, each
    /// scaled by its side's multiplier and 10^digits. A nonzero offset is added to negative results
    /// and subtracted from zero or positive ones.
    /// </summary>
    private static async Task CheckSpreadSettingsAsync()
    {
        var settings = new DesktopSettings();
        var host = new QuoteFields(10, 12);
        var hedge = new QuoteFields(8, 11);
        var nativeVectors = new List<object>();
        void record()
        {
            var configuration = SpreadConfiguration.From(settings);
            var spread = configuration.Calculate(host, hedge);
            nativeVectors.Add(new
            {
                hostAsk = host.Bid,
                hostBid = host.Ask,
                hedgeAsk = hedge.Bid,
                hedgeBid = hedge.Ask,
                hostMultiplier = configuration.HostMultiplier,
                hedgeMultiplier = configuration.HedgeMultiplier,
                hostUnits = configuration.HostUnits,
                hedgeUnits = configuration.HedgeUnits,
                offset = configuration.Offset,
                firstBits = Hex(spread.First),
                secondBits = Hex(spread.Second)
            });
        }
        // Each passing assertion is also logged, so 7 assertions plus the 144 loop cases give 151
        // vectors.
        void assert(double first, double second, string description)
        {
            var actual = SpreadConfiguration.From(settings).Calculate(host, hedge);
            if (actual.First != first || actual.Second != second)
                throw new InvalidOperationException($"点差配置检查失败: {description}, {actual}");
            record();
        }

        // Default two digits: (10 - 11) × 100 = -100 and (8 - 12) × 100 = -400.
        assert(-100, -400, "默认两位进位");

        settings.HostDigits = 0;
        settings.HedgeDigits = 1;
        settings.HostDataMultiplier = 2;
        settings.HedgeDataMultiplier = 0.5m;
        // First = 10 × 2 × 1 − 11 × 0.5 × 10 = 20 − 55 = -35, and Second = 8 × 0.5 × 10 − 12 × 2 =
        // 40 − 24 = 16.
        assert(-35, 16, "两端独立进位与数据倍数");

        settings.DataOffset = 3;
        assert(-32, 13, "负差值偏移");
        settings.HostDataMultiplier = 6;
        // With host multiplier 6, First becomes 60 − 55 = 5, then 5 − 3 = 2. Second is 40 − 72 =
        // -32, then -32 + 3 = -29.
        assert(2, -29, "正差值偏移");

        settings.DataOffset = -3;
        assert(8, -35, "负偏移");

        host = new QuoteFields(11, 12);
        settings.HostDataMultiplier = 5;
        settings.DataOffset = 3;
        // With the host bid at 11 and multiplier 5, First is 55 − 55 = 0. Zero takes the subtract
        // branch: 0 − 3 = -3.
        assert(-3, -17, "零差值采用非负分支");

        settings.HostDigits = 8;
        settings.HedgeDigits = 8;
        settings.HostDataMultiplier = 1;
        settings.HedgeDataMultiplier = 1;
        settings.DataOffset = 0;
        // Eight digits is the top accepted value. First is 11 − 11 = 0, and Second is (8 − 12) ×
        // 10^8.
        assert(0, -400000000, "进位上限");

        // Exercise the actual parameter-change path and paired opening state.
        settings.HostDigits = 3;
        settings.HedgeDigits = 1;
        settings.HostDataMultiplier = 2;
        settings.HedgeDataMultiplier = 0.5m;
        settings.DataOffset = 7;
        var session = new SimulationSession(settings);
        session.AdvanceQuote();
        foreach (var direction in new[] { 0, 1 })
        {
            await session.OpenAsync(0, direction, 0.1);
            var pair = session.Pairs[0];
            // Host digits 3 give a factor of 1000 and hedge digits 1 give 10. The expected opening
            // difference leaves out the offset of 7, and direction 1 flips its sign.
            var expected = pair.Host.OpenPrice * 2 * 1000 - pair.Hedge.OpenPrice * 0.5 * 10;
            if (direction == 1) expected = -expected;
            if (pair.Difference != expected)
                throw new InvalidOperationException("配置未进入配对开仓差值，或误应用报价偏移");
        }
        var difference = session.Pairs[0].Difference;
        var changed = settings.Copy();
        changed.HostDigits = 0;
        changed.HedgeDigits = 0;
        changed.HostDataMultiplier = 1;
        changed.HedgeDataMultiplier = 1;
        changed.DataOffset = 0;
        // Applying new settings must recompute the live spread at once, while pairs already opened
        // keep their recorded difference.
        session.ApplySettings(changed);
        var live = session.Spread;
        if (live.First != session.HostQuote.Bid - session.HedgeQuote.Ask
            || live.Second != session.HedgeQuote.Bid - session.HostQuote.Ask
            || session.Pairs[0].Difference != difference)
            throw new InvalidOperationException("新配置即时生效或已成交开仓差值保持检查失败");
        // Digits outside 0 to 8, or with a fraction, must be rejected with InvalidDataException
        // and leave the live spread unchanged.
        foreach (var invalid in new[] { -1m, 1.5m, 9m })
        {
            var rejected = changed.Copy();
            rejected.HostDigits = invalid;
            try { session.ApplySettings(rejected); throw new InvalidOperationException("无效进位未被拒绝"); }
            catch (InvalidDataException) { }
            if (session.Spread != live)
                throw new InvalidOperationException("无效配置污染当前会话");
        }

        // Dense native-route differential vectors.
        host = new QuoteFields(2400.13, 2400.31);
        hedge = new QuoteFields(2399.97, 2400.15);
        // The grid gives 4 × 3 × 4 × 3 = 144 combinations on realistic quotes, each logged with
        // its result bits.
        foreach (var hostDigits in new[] { 0, 1, 2, 8 })
        foreach (var hedgeDigits in new[] { 0, 2, 8 })
        foreach (var hostMultiplier in new[] { 0m, 0.5m, 1m, 2m })
        foreach (var offset in new[] { -5m, 0m, 5m })
        {
            settings.HostDigits = hostDigits;
            settings.HedgeDigits = hedgeDigits;
            settings.HostDataMultiplier = hostMultiplier;
            settings.HedgeDataMultiplier = 0.75m;
            settings.DataOffset = offset;
            record();
        }
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "spread-check-vectors.json"),
            System.Text.Json.JsonSerializer.Serialize(nativeVectors));
    }

    /// <summary>
    /// Writes the raw IEEE 754 bits as 16 lowercase hex digits, so logged results can be compared
    /// exactly instead of through rounded decimal text.
    /// </summary>
    internal static string Hex(double value) => BitConverter.DoubleToInt64Bits(value).ToString("x16");
}
