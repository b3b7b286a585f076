/*
 * Runs the main trading window: it builds a borderless form with a custom title bar, a status
 * strip, two account cards, a spread quote list, a pair order grid and one broker order table per
 * side, and wires their menus and mouse actions. Broker connections publish ticks into a
 * RealTickBuffer tagged with a generation number. ScheduleTickDrain posts one DrainLiveTicks call
 * to the UI thread, which feeds the session quotes, the quote history and minute spread candles,
 * and may then start a single asynchronous strategy evaluation. A 500 ms timer flushes candles,
 * renders quotes and rebuilds the grids through RefreshView. The shared busy flag keeps manual
 * trades and strategy evaluations from overlapping, and most changes to accounts, settings or
 * symbols stop the automatic strategy and rebind the tick handlers.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace HedDesktop;

sealed class MainWindow : Form
{
    /// <summary>
    /// Workspace is the background for the form and every table; Accent colours the account card
    /// headings.
    /// </summary>
    static readonly Color Workspace = Color.FromArgb(232, 241, 244), Accent = Color.FromArgb(106, 122, 230);
    /// <summary>
    /// Quote and spread session built from the settings. It is handed to LiveTradingSession and is
    /// re-applied whenever settings are saved.
    /// </summary>
    readonly SimulationSession session;
    /// <summary>
    /// Stays null when the trade record file could not be opened; TradingSession then throws with
    /// executionError as its message.
    /// </summary>
    LiveTradingSession? liveSession;
    LocalAutomaticStrategy? liveStrategy;
    /// <summary>
    /// Checked before every tick evaluation. Many actions clear it, and clearing it only stops new
    /// automatic decisions; open positions are kept.
    /// </summary>
    bool liveStrategyRunning;
    /// <summary>
    /// Reason the trade records are unavailable, shown in the status strip; reset to empty once
    /// they open.
    /// </summary>
    string executionError = "";
    /// <summary>
    /// Returns true at once if the records are already open. The lambdas read the fields when they
    /// are called, so the live session always sees the current settings and connections, even after
    /// ShowAccount or SaveSettings replaces them.
    /// </summary>
    bool TryOpenTradingRecords()
    {
        if (liveSession != null) return true;
        try
        {
            liveSession = new LiveTradingSession(
                session, () => settings, () => liveHost, () => liveHedge,
                Path.Combine(EditionStorage.DataDirectory, "live-trades.json"));
            liveStrategy = new LocalAutomaticStrategy(liveSession);
            executionError = "";
            return true;
        }
        catch (IOException ex) when ((ex.HResult & 0xFFFF) is 32 or 33)
        {
            executionError = "交易记录被另一窗口占用，禁止发单 · 关闭重复窗口后右键选择“重试打开交易记录”";
        }
        catch (Exception ex)
        {
            executionError = "交易记录不可用，禁止发单 · " + ex.Message;
        }
        return false;
    }
    /// <summary>
    /// Volume counts as configured when a fixed volume is positive, or when automatic lots is on
    /// and units per lot is positive.
    /// </summary>
    bool OrderVolumeConfigured => settings.Slot.Volume > 0
        || (settings.Slot.AutomaticLots && settings.UnitsPerLot > 0);
    readonly BrokerDirectory? brokerDirectory;
    BrokerConnection? liveHost, liveHedge;
    /// <summary>
    /// Pairs host and hedge ticks for the UI thread; Reset returns a new generation that the tick
    /// handlers capture.
    /// </summary>
    readonly RealTickBuffer liveTicks = new();
    /// <summary>
    /// Gate that lets only one strategy evaluation run at a time, paced by the evaluation speed
    /// setting.
    /// </summary>
    readonly TickEvaluationGate tickEvaluation = new();
    /// <summary>
    /// Open one-minute candles keyed by series plus minute, written to the history store by
    /// FlushTickCandles.
    /// </summary>
    readonly Dictionary<string, SpreadCandle> pendingTickCandles = [];
    /// <summary>
    /// The connections the current handlers were attached to, so UnbindLiveTicks can detach from
    /// them even after liveHost or liveHedge has been replaced.
    /// </summary>
    BrokerConnection? tickHost, tickHedge;
    Action<BrokerTick>? hostTickHandler, hedgeTickHandler;
    /// <summary>
    /// 0 or 1, swapped with Interlocked because broker threads call ScheduleTickDrain; 1 means a
    /// drain is already queued on the UI thread.
    /// </summary>
    int tickDrainPosted;
    readonly Label host = new(), hedge = new(), hostHeading = new(), hedgeHeading = new(), status = new(),
        orderCount = new(), symbolStatus = new(), exitStatus = new(), runStatus = new(),
        modeStatus = new();
    readonly Label modeBadge, quoteBadge;
    /// <summary>
    /// Number of pairs opened per manual batch, from 1 to 20, mirrored into settings.EntryCount.
    /// </summary>
    readonly NumericUpDown quantity = new() { Minimum = 1, Maximum = 20, Value = 1, Width = 30 };
    /// <summary>
    /// The code uses fixed column indices: 8 to 10 are the threshold columns, 11 holds the total
    /// profit header, and 12 is the action button column added in the constructor.
    /// </summary>
    readonly DataGridView orders = Table("交易币名", "类型", "手数", "主订单号", "主开仓价", "对冲订单号",
        "对冲开仓价", "开仓点差", "买入点位", "盈利点位", "止损点位",
        "获利: 0.00"),
        quotes = Table("Ask", "Bid"),
        hostOrders = Table("订单号=0", "交易币名"),
        hedgeOrders = Table("订单号=0", "交易币名");
    readonly ListBox log = new() { Dock = DockStyle.Fill, IntegralHeight = false };
    readonly ToolTip tips = new();
    readonly Button openFirst, openSecond;
    DesktopSettings settings;
    SpreadHistoryStore? spreadHistory;
    readonly string settingsPath;
    /// <summary>
    /// Rolling spread values shown in the quotes list. Each Append is given the capacity from
    /// LocalQuotePolicy, and the buffer is replaced whenever connections or settings change.
    /// </summary>
    QuoteBuffer<SpreadFields> quoteHistory = new();
    /// <summary>
    /// Stopwatch timestamp of the last quote render; null forces the next RenderLiveQuotes call to
    /// draw without throttling.
    /// </summary>
    long? lastQuoteRender;
    readonly System.Windows.Forms.Timer timer = new() { Interval = 500 };
    readonly System.Windows.Forms.Timer licenseTimer = new() { Interval = 60_000 };
    /// <summary>
    /// busy is set by RunAsync and EvaluateLiveTickAsync. licenseWasAllowed makes RefreshView log a
    /// denied license only once, when the state changes.
    /// </summary>
    bool busy, licenseWasAllowed = true;
    bool checkingUpdate;
    ITradingSession TradingSession => liveSession
        ?? throw new InvalidOperationException(executionError);
    /// <summary>
    /// Series key made from the symbol and both servers, so candles for different server pairs are
    /// stored apart.
    /// </summary>
    string SpreadSeries => $"live:{settings.Symbol}:{settings.HostAccount.Server}:{settings.HedgeAccount.Server}";

    /// <summary>
    /// Guarded against overlapping runs. When requested is false, as on startup, it shows nothing
    /// unless an update is found; when true, it also reports "no update" and failures.
    /// </summary>
    async Task CheckForUpdateAsync(bool requested)
    {
        if (checkingUpdate) return;
        checkingUpdate = true;
        try
        {
            (string Version, Uri Url)? info = await SoftwareUpdate.CheckAsync();
            // The window may have closed while the check was awaited.
            if (IsDisposed || Disposing) return;
            if (info is { } release && MessageBox.Show(this,
                    "已发现顺水鱼对冲 " + release.Version + "。是否打开官方下载地址？",
                    "软件更新", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            {
                // UseShellExecute opens the address with the system's default handler instead of
                // treating it as an executable.
                Process.Start(new ProcessStartInfo(release.Url.AbsoluteUri) { UseShellExecute = true });
                return;
            }
            if (info is null && requested) MessageBox.Show(this,
                "当前版本 " + SoftwareUpdate.LocalVersion + "，暂无更新。", "软件更新");
        }
        catch (Exception ex) when (ex is HttpRequestException
                                       or TaskCanceledException
                                       or JsonException
                                       or InvalidOperationException
                                       or Win32Exception)
        {
            if (requested && !IsDisposed && !Disposing)
                MessageBox.Show(this, "暂时无法获取更新，请稍后重试。",
                    "软件更新");
        }
        finally { checkingUpdate = false; }
    }

    /// <summary>
    /// Each resource is loaded in turn, and a failure records startupError while the window is
    /// still built. Because every failure overwrites startupError, only the last one is logged: a
    /// broken broker directory followed by a broken history file shows only the history error.
    /// </summary>
    public MainWindow()
    {
        string? startupError = null;
        // settingsPath is assigned while the argument is evaluated, before Load runs, so it is set
        // even when loading throws.
        try { settings = DesktopSettings.Load(settingsPath = Path.Combine(EditionStorage.DataDirectory,
            "simulation-settings.json")); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or JsonException or InvalidDataException)
        {
            settings = new();
            startupError = "配置加载失败 · " + ex.Message;
        }
        // Accounts that were saved for the local simulation server are cleared. SimulationOnly is
        // then reset on both accounts, so the window only works with real broker connections.
        foreach (AccountSettings account in (AccountSettings[])[
            settings.HostAccount, settings.HedgeAccount])
        {
            if (account.SimulationOnly && account.Server == "Local simulation")
            { account.UserId = 0; account.Server = account.Broker = ""; account.Endpoints.Clear(); }
            account.SimulationOnly = false;
        }
        // Built after the accounts are normalized, so the session never sees the simulation
        // server.
        session = new(settings);
        if (!TryOpenTradingRecords())
            startupError = executionError;
        // Any failure leaves brokerDirectory null; ShowAccount and the add-platform item check for
        // this and refuse.
        try { brokerDirectory = new(Path.Combine(EditionStorage.DataDirectory, "broker-servers.json")); }
        catch (Exception ex) { startupError = "平台目录读取失败 · " + ex.Message; }
        // A null history store disables candle accumulation and the spread history view.
        try { spreadHistory = new(Path.Combine(EditionStorage.DataDirectory,
            "simulation-spread-history.dat")); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or LiteDB.LiteException)
        { startupError = "点差历史记录不可用 · " + ex.Message; }

        Text = EvtetorApplication.ProductName;
        Font = new Font("Microsoft YaHei UI", 9F);
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1024, 550);
        MinimumSize = new Size(950, 520);
        // With no system border, the title panel's buttons handle minimise, maximise and close.
        FormBorderStyle = FormBorderStyle.None;
        BackColor = Workspace;
        TableLayoutPanel layout = GridLayout(1, 4);
        layout.Padding = new Padding(5, 0, 5, 4);
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 20));

        Panel title = new() { Dock = DockStyle.Fill, Margin = Padding.Empty, BackColor = Color.FromArgb(202, 225, 230) };
        FlowLayoutPanel buttons = new() { Dock = DockStyle.Right, Width = 110, Margin = Padding.Empty };
        buttons.Controls.Add(TitleButton("—", () => WindowState = FormWindowState.Minimized));
        buttons.Controls.Add(TitleButton("□", () => WindowState = WindowState == FormWindowState.Maximized
            ? FormWindowState.Normal : FormWindowState.Maximized));
        buttons.Controls.Add(TitleButton("×", Close));
        title.Controls.Add(buttons);
        FlowLayoutPanel left = new() { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(2, 3, 0, 0) };
        Label titleLabel = new() { Text = EvtetorApplication.ProductName, AutoSize = true, Padding = new Padding(0, 3, 0, 0) };
        titleLabel.DoubleClick += (_, _) => WindowState = WindowState == FormWindowState.Maximized
            ? FormWindowState.Normal : FormWindowState.Maximized;
        left.Controls.Add(titleLabel);
        modeBadge = Badge(LicenseRuntime.ExpiryLabel, Color.FromArgb(242, 85, 47));
        quoteBadge = Badge("实际Tick", Color.FromArgb(240, 106, 83));
        left.Controls.Add(modeBadge);
        left.Controls.Add(quoteBadge);
        Button config = SmallButton("配置", Color.Transparent, EvtetorApplication.Ink);
        config.Click += (_, _) => ShowSettings();
        Button history = SmallButton("历史", Color.Transparent, EvtetorApplication.Ink);
        history.Click += (_, _) => ShowHistory();
        Button activationCenter = SmallButton("授权中心", Color.White, Color.Magenta);
        activationCenter.Click += (_, _) =>
        {
            Process.Start(new ProcessStartInfo("https://auth.vendor.example") { UseShellExecute = true });
        };
        left.Controls.AddRange([config, history, activationCenter]);
        title.Controls.Add(left);
        WindowDrag.Attach(this, title, left, buttons);
        WindowDrag.Attach(this, [.. left.Controls.OfType<Label>()]);
        buttons.BringToFront();
        layout.Controls.Add(title, 0, 0);

        FlowLayoutPanel statusBar = new()
        {
            Dock = DockStyle.Fill, Margin = Padding.Empty, WrapContents = false,
            BackColor = Color.FromArgb(87, 189, 91)
        };
        // exitStatus and symbolStatus are refreshed by RefreshView on every timer tick.
        StyleStatus(symbolStatus); StyleStatus(exitStatus); StyleStatus(runStatus);
        runStatus.Text = "状态: 停止";
        statusBar.Controls.AddRange([symbolStatus, exitStatus]);
        orderCount.Text = $"单量:  {settings.EntryCount}"; StyleStatus(orderCount);
        // Clamps the saved count into 1 to 20, so a saved 35 shows as 20. The handler is attached
        // afterwards, so this first assignment does not write the clamped value back into
        // settings.
        quantity.Value = Math.Clamp(settings.EntryCount, quantity.Minimum, quantity.Maximum);
        quantity.ValueChanged += (_, _) =>
        {
            settings.EntryCount = quantity.Value;
            orderCount.Text = $"单量:  {quantity.Value}";
        };
        StyleStatus(modeStatus);
        modeStatus.Text = "等待双端连接";
        statusBar.Controls.AddRange([orderCount, runStatus, modeStatus]);
        layout.Controls.Add(statusBar, 0, 1);

        // Left 80 % holds the accounts, quotes and pair grid; right 20 % holds the two broker
        // order tables.
        TableLayoutPanel workspace = GridLayout(2, 1);
        workspace.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 80));
        workspace.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
        TableLayoutPanel leftColumn = GridLayout(1, 2);
        // The top row is a fixed 274 px for the account cards and the quote panel; the pair grid
        // takes the remaining height.
        leftColumn.RowStyles.Add(new RowStyle(SizeType.Absolute, 274));
        leftColumn.RowStyles.Add(new RowStyle(SizeType.Percent, 44));
        TableLayoutPanel orderCenter = GridLayout(2, 1);
        orderCenter.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        orderCenter.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200));
        FlowLayoutPanel accounts = new()
        {
            Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty,
            Padding = new Padding(2, 5, 0, 0)
        };
        accounts.Controls.Add(AccountCard("主账户", host, hostHeading));
        accounts.Controls.Add(AccountCard("对冲账户", hedge, hedgeHeading));
        orderCenter.Controls.Add(accounts, 0, 0);
        TableLayoutPanel quotePanel = GridLayout(1, 2);
        quotePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200));
        quotePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        quotePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
        quotes.ColumnHeadersHeight = 25; quotes.RowTemplate.Height = 24;
        quotes.ScrollBars = ScrollBars.None;
        quotes.Visible = false;
        // Rendered values start with '-' when negative, so negative spreads show blue and all
        // others red.
        quotes.CellFormatting += (_, e) =>
        {
            if (e.Value is not string value) return;
            e.CellStyle.ForeColor = value.StartsWith('-') ? Color.RoyalBlue : Color.IndianRed;
        };
        quotePanel.Controls.Add(quotes, 0, 0);
        Panel buttonPanel = new() { Dock = DockStyle.Fill, Margin = Padding.Empty };
        // Direction 0 sells on the host and buys on the hedge; direction 1 is the reverse,
        // matching the tooltips below.
        openFirst = SmallButton("1空2涨", Color.FromArgb(0, 102, 255), Color.White);
        openSecond = SmallButton("2空1涨", Color.FromArgb(255, 64, 40), Color.White);
        openFirst.AutoSize = openSecond.AutoSize = false;
        openFirst.MinimumSize = openSecond.MinimumSize = Size.Empty;
        openFirst.Font = openSecond.Font = new Font("Microsoft YaHei UI", 8F);
        openSecond.Width = openFirst.Width = 82;
        openFirst.Dock = DockStyle.Left; openSecond.Dock = DockStyle.Right;
        openFirst.Margin = openSecond.Margin = Padding.Empty;
        quantity.Dock = DockStyle.Fill;
        buttonPanel.Controls.Add(quantity);
        buttonPanel.Controls.Add(openFirst);
        buttonPanel.Controls.Add(openSecond);
        quotePanel.Controls.Add(buttonPanel, 0, 1);
        orderCenter.Controls.Add(quotePanel, 1, 0);
        leftColumn.Controls.Add(orderCenter, 0, 0);
        // Widths are set before the action column is added, so the action column keeps its own 280
        // px width.
        foreach (DataGridViewColumn column in orders.Columns) column.Width = 100;
        orders.RowTemplate.Height = 34;
        // Column 12's header text is replaced with the current spread, and its cells are drawn by
        // PaintOrderAction.
        orders.Columns.Add(new DataGridViewButtonColumn
        {
            Name = "订单操作", HeaderText = "Ask: 0.00   Bid: 0.00", Width = 280,
            FlatStyle = FlatStyle.Flat, SortMode = DataGridViewColumnSortMode.NotSortable
        });
        // Both handlers are attached to every cell; PaintOrderAction only acts on column 12 and
        // PaintOrderPointState only on columns 8 to 10.
        orders.CellPainting += PaintOrderAction;
        orders.CellPainting += PaintOrderPointState;
        leftColumn.Controls.Add(orders, 0, 1);
        TableLayoutPanel orderTables = GridLayout(1, 2);
        orderTables.RowStyles.Add(new RowStyle(SizeType.Absolute, 244));
        orderTables.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        hostOrders.AutoSizeColumnsMode = hedgeOrders.AutoSizeColumnsMode =
            DataGridViewAutoSizeColumnsMode.Fill;
        orderTables.Controls.Add(hostOrders, 0, 0);
        orderTables.Controls.Add(hedgeOrders, 0, 1);
        workspace.Controls.Add(leftColumn, 0, 0);
        workspace.Controls.Add(orderTables, 1, 0);
        layout.Controls.Add(workspace, 0, 2);

        status.Dock = DockStyle.Fill;
        status.ForeColor = Color.FromArgb(80, 87, 99);
        layout.Controls.Add(status, 0, 3);
        Controls.Add(layout);

        ContextMenuStrip menu = new();
        menu.Items.Add("修改订单配置", null, (_, _) => ShowSlotSettings());
        menu.Items.Add("平仓选中", null, async (_, _) => await CloseSelectedAsync());
        menu.Items.Add("盈利平仓", null, async (_, _) => await CloseSelectedAsync(true));
        menu.Items.Add("配置", null, (_, _) => ShowSettings());
        menu.Items.Add("历史", null, (_, _) => ShowHistory());
        orders.ContextMenuStrip = menu;
        ContextMenuStrip mainMenu = new() { ShowItemToolTips = true };
        // Toggles the strategy. Stopping only clears the flag. Starting goes through RunAsync and
        // checks, in this order: trade records, tick buffer fault, session readiness, a reconcile
        // with the broker, and pending recovery; only then is the strategy restarted.
        ToolStripItem automatic = mainMenu.Items.Add("启动", null, async (_, _) =>
        {
            if (liveStrategyRunning)
            {
                liveStrategyRunning = false;
                AddLog("自动策略已停止，持仓保留");
                RefreshView();
                return;
            }
            // Checked before RunAsync, so a denied license only logs and never sets busy.
            if (!LicenseRuntime.Allowed) { AddLog(LicenseRuntime.Message); return; }
            await RunAsync(async () =>
            {
                if (liveSession is null) return executionError;
                if (liveTicks.Fault is { } publicationFault) return publicationFault;
                if (!liveSession.Ready) return liveSession.Readiness;
                await liveSession.ReconcileAsync();
                if (liveSession.HasPendingRecovery)
                    return "交易回报未决，请先核对并处理";
                // Runs after reconciliation; if it throws, RunAsync logs the exception and the
                // strategy stays stopped.
                LicenseRuntime.RequireNewTrade();
                liveStrategy!.Restart();
                liveStrategyRunning = true;
                // Clearing the timestamp makes the next render skip throttling, so quotes appear
                // right after start.
                lastQuoteRender = null;
                RenderLiveQuotes();
                return LiveQuotesReady()
                    ? "自动策略已启动 · 达到条件会向券商发单"
                    : "自动策略已启动 · 等待双端有效报价";
            });
        });
        mainMenu.Items.Add("配置", null, (_, _) => ShowSettings());
        ToolStripItem notification = mainMenu.Items.Add("钉钉");
        notification.Enabled = false; notification.ToolTipText = "通知服务待接入";
        mainMenu.Items.Add("历史", null, (_, _) => ShowHistory());
        mainMenu.Items.Add("平台订单历史", null, (_, _) => ShowHistory(true));
        mainMenu.ImageScalingSize = new Size(18, 18);
        // icons[i] is paired with menu item i, so the five glyphs must match the five items above
        // in order; adding an item without an icon would index past the end of the array.
        Bitmap[] icons = new[] { "▶", "⚒", "♪", "▧", "▥" }.Select(MenuIcon).ToArray();
        Bitmap stopIcon = MenuIcon("■");
        for (int i = 0; i < mainMenu.Items.Count; i++)
        {
            mainMenu.Items[i].Image = icons[i];
            mainMenu.Items[i].Padding = new Padding(5, 5, 12, 5);
        }
        // Relabels the first item each time the menu opens, so it shows stop while running and
        // start otherwise.
        mainMenu.Opening += (_, _) =>
        {
            automatic.Text = liveStrategyRunning ? "停止" : "启动";
            automatic.Image = liveStrategyRunning ? stopIcon : icons[0];
        };
        FormClosed += (_, _) =>
        {
            foreach (Bitmap icon in icons) icon.Dispose();
            stopIcon.Dispose();
        };
        ContextMenuStrip management = new() { ShowItemToolTips = true };
        Button manageButton = SmallButton("管理", Color.Transparent, EvtetorApplication.Ink);
        manageButton.Click += (_, _) => management.Show(
            manageButton, new Point(0, manageButton.Height));
        left.Controls.Add(manageButton);
        // Refused while a trade or evaluation runs, because rebinding resets the tick buffer and
        // the evaluation gate.
        management.Items.Add("重建Tick接收", null, (_, _) =>
        {
            if (busy || tickEvaluation.Running) return;
            liveStrategyRunning = false;
            RebindLiveTicks();
            RefreshView();
            AddLog("Tick接收已重建 · 自动策略关闭");
        });
        // Shown only when a license is required; strategy is stopped before the dialog so no
        // evaluation runs behind it.
        management.Items.Add("授权／更换授权码", null, (_, _) =>
        {
            if (busy || liveSession?.IsBusy == true) return;
            liveStrategyRunning = false;
            using LicenseActivationWindow activation = new();
            activation.ShowDialog(this);
            RefreshView();
        }).Visible = LicenseRuntime.Required;
        management.Items.Add("检查更新 · " + SoftwareUpdate.LocalVersion, null,
            async (_, _) => await CheckForUpdateAsync(true));
        // Silent update check once the window first appears.
        Shown += async (_, _) => await CheckForUpdateAsync(false);
        management.Items.Add("重试打开交易记录", null, (_, _) =>
        {
            if (busy || liveSession?.IsBusy == true) return;
            liveStrategyRunning = false;
            AddLog(TryOpenTradingRecords() ? "交易记录已就绪 · 自动策略关闭"
                : executionError);
            RefreshView();
        });
        // When the records are not open, the reconcile is replaced by a completed task carrying
        // executionError, which RunAsync logs.
        management.Items.Add("核对真实交易回报", null, async (_, _) => await RunAsync(
            () => liveSession?.ReconcileAsync() ?? Task.FromResult(executionError)));
        management.Items.Add("处理未决请求", null, (_, _) =>
        {
            liveStrategyRunning = false;
            if (liveSession is null) { AddLog(executionError); return; }
            using PendingTradeWindow recovery = new(liveSession);
            recovery.ShowDialog(this);
            RefreshView();
        });
        management.Items.Add("添加平台", null, (_, _) =>
        {
            if (brokerDirectory is null)
            {
                AddLog("平台目录读取失败，请检查 broker-servers.json");
                return;
            }
            using AddPlatformWindow dialog = new(
                settings.HostAccount.Platform, brokerDirectory,
                settings.HostAccount.Broker);
            dialog.ShowDialog(this);
        });
        management.Items.Add("历史视图", null, (_, _) => ShowSpreadHistory());
        // Disposes both connections, then rebinds with null connections, which detaches the old
        // handlers and resets the buffer without attaching new ones.
        management.Items.Add("断开两端账户", null, (_, _) =>
        {
            if (busy || liveSession?.IsBusy == true) return;
            liveStrategyRunning = false;
            liveHost?.Dispose(); liveHedge?.Dispose();
            liveHost = liveHedge = null;
            RebindLiveTicks();
            quotes.Rows.Clear();
            RefreshView();
            AddLog("两端账户已断开");
        });
        statusBar.ContextMenuStrip = mainMenu;
        titleLabel.ContextMenuStrip = mainMenu;
        foreach (Control child in statusBar.Controls) child.ContextMenuStrip = mainMenu;
        // A right-click moves the current cell, so the context menu's close actions work on the
        // row under the pointer.
        orders.CellMouseDown += (_, e) =>
        {
            if (e.Button == MouseButtons.Right && e.RowIndex >= 0 && e.ColumnIndex >= 0)
            { orders.CurrentCell = orders.Rows[e.RowIndex].Cells[e.ColumnIndex]; }
        };
        tips.SetToolTip(orders, "双击修改订单配置，选中订单后右键平仓");
        tips.SetToolTip(openFirst, "主端卖出、对冲端买入");
        tips.SetToolTip(openSecond, "主端买入、对冲端卖出");
        tips.SetToolTip(quantity, "本次开仓的配对数量");
        tips.SetToolTip(quotes, "双击查看双边点差历史 K 线");
        quotes.CellDoubleClick += (_, _) => ShowSpreadHistory();
        // Records the entry direction painted in the action cell at the moment the left button
        // goes down; the click handler only opens if the same direction still applies at click
        // time.
        int? pressedEntryDirection = null;
        // The direction comes from the cell Tag that PaintOrderAction sets on each paint; pair
        // rows always yield null.
        orders.CellMouseDown += (_, e) =>
            pressedEntryDirection = e.Button == MouseButtons.Left && e.RowIndex >= 0 && e.ColumnIndex == 12
                && orders.Rows[e.RowIndex].Tag is not SimPair
                ? orders.Rows[e.RowIndex].Cells[12].Tag as int? : null;
        orders.CellDoubleClick += (_, e) =>
        { if (e.RowIndex >= 0 && e.ColumnIndex != 12) ShowSlotSettings(); };
        // On a pair row the click closes that pair. A captured direction there means the row was a
        // placeholder at press time and became a pair after a refresh, so the click is ignored. On
        // a placeholder row, one pair opens only if OrderEntryDirection still matches; otherwise,
        // if no volume is set, slot settings open.
        orders.CellMouseClick += async (_, e) =>
        {
            if (e.Button != MouseButtons.Left || e.RowIndex < 0 || e.ColumnIndex != 12 || e.Clicks != 1)
                return;
            int? requestedDirection = pressedEntryDirection;
            pressedEntryDirection = null;
            orders.CurrentCell = orders.Rows[e.RowIndex].Cells[12];
            if (orders.Rows[e.RowIndex].Tag is SimPair)
            {
                if (requestedDirection.HasValue) return;
                await CloseSelectedAsync();
            }
            else if (requestedDirection is { } requested
                     && OrderEntryDirection() == requested)
                await RunAsync(() => OpenBatchAsync(requested, 1));
            else if (!OrderVolumeConfigured) ShowSlotSettings();
        };
        // Manual buttons open the quantity chosen in the spinner, in the fixed direction of each
        // button.
        openFirst.Click += async (_, _) => await RunAsync(() => OpenBatchAsync(0));
        openSecond.Click += async (_, _) => await RunAsync(() => OpenBatchAsync(1));
        // Every 500 ms: stop the strategy if the license lapsed, write finished candles, render
        // quotes and rebuild the grids. Any exception stops the strategy instead of repeating each
        // tick.
        timer.Tick += (_, _) =>
        {
            if (!LicenseRuntime.Allowed) liveStrategyRunning = false;
            try
            {
                FlushTickCandles();
                RenderLiveQuotes();
                RefreshView();
            }
            catch (Exception ex)
            {
                liveStrategyRunning = false;
                AddLog("行情刷新失败，自动策略已停止 · " + ex.Message);
            }
        };
        // Closing is cancelled while a trade request is in flight.
        FormClosing += (_, e) =>
        {
            if (busy || liveSession?.IsBusy == true)
            { e.Cancel = true; AddLog("交易请求正在处理，请等待回报后关闭"); }
        };
        // Ticks are unbound before candles are flushed so no new candle arrives mid-flush; then
        // the session, connections, timers, menus and history store are disposed.
        FormClosed += (_, _) =>
        {
            UnbindLiveTicks(); FlushTickCandles();
            licenseTimer.Dispose();
            liveSession?.Dispose();
            liveHost?.Dispose(); liveHedge?.Dispose();
            timer.Dispose();
            tips.Dispose(); menu.Dispose(); mainMenu.Dispose(); management.Dispose();
            log.Dispose(); spreadHistory?.Dispose();
        };
        RefreshView();
        AddLog(startupError ?? "双击账户卡片登录 · 当前未连接账户");
        host.DoubleClick += (_, _) => ShowAccount(false);
        hedge.DoubleClick += (_, _) => ShowAccount(true);
        hostHeading.Click += (_, _) => ShowAccount(false);
        hedgeHeading.Click += (_, _) => ShowAccount(true);
        ContextMenuStrip hostMenu = AccountMenu(false);
        ContextMenuStrip hedgeMenu = AccountMenu(true);
        host.ContextMenuStrip = hostHeading.ContextMenuStrip = hostMenu;
        hedge.ContextMenuStrip = hedgeHeading.ContextMenuStrip = hedgeMenu;
        FormClosed += (_, _) =>
        {
            hostMenu.Dispose();
            hedgeMenu.Dispose();
        };
        AttachOrderMenu(hostOrders, true);
        AttachOrderMenu(hedgeOrders, false);
        timer.Start();
        // Refreshes the license every 60 s; the timer only runs when a license is required.
        licenseTimer.Tick += async (_, _) =>
        {
            await LicenseRuntime.RefreshAsync();
            if (!IsDisposed) RefreshView();
        };
        licenseTimer.Enabled = LicenseRuntime.Required;
    }

    /// <summary>
    /// Returns 0 when the first spread is positive and above the threshold and EntrySide is 1 or 2,
    /// and 1 when the same holds for the second spread with EntrySide 1 or 3; the first spread is
    /// checked first. With threshold 2.0, First 2.5, Second 3.0 and EntrySide 1, the result is 0.
    /// openFirst.Enabled carries RefreshView's readiness checks.
    /// </summary>
    int? OrderEntryDirection()
    {
        if (!openFirst.Enabled || !OrderVolumeConfigured || !LiveQuotesReady()) return null;
        double threshold = (double)settings.Slot.EntryThreshold;
        SpreadFields spread = session.Spread;
        if (settings.Slot.EntrySide is 1 or 2 && spread.First > 0 && spread.First > threshold) return 0;
        if (settings.Slot.EntrySide is 1 or 3 && spread.Second > 0 && spread.Second > threshold) return 1;
        return null;
    }

    /// <summary>
    /// Checks the license before the batch and before every pair, and stops at the first result
    /// that does not report a two-sided fill. It returns the last result, or a progress message if
    /// quotes stop being ready. With count 3 and a failure on the second pair, two opens are
    /// attempted and the failure text is returned.
    /// </summary>
    async Task<string> OpenBatchAsync(int direction, int? countOverride = null)
    {
        LicenseRuntime.RequireNewTrade();
        if (liveTicks.Fault is { } publicationFault) return publicationFault;
        if (!OrderVolumeConfigured) return "请双击订单行，在修改订单配置中设置交易数";
        string result = "";
        // The grid click passes 1; the buttons use the spinner value.
        int count = countOverride ?? (int)quantity.Value;
        for (int index = 0; index < count; index++)
        {
            LicenseRuntime.RequireNewTrade();
            if (!LiveQuotesReady()) return $"本批已完成 {index}/{count} 组 · 等待双端有效Tick处理完成后再开仓";
            result = await TradingSession.OpenAsync(settings.EntryMode, direction,
                (double)settings.Slot.Volume, false);
            if (!result.StartsWith("双边真实成交")) break;
        }
        return result;
    }

    /// <summary>
    /// Null uses the smart profit setting and the manual-close label; true forces profit-only with
    /// the profit-close label. Equals is used because onlyProfit is a nullable bool.
    /// </summary>
    Task CloseSelectedAsync(bool? onlyProfit = null)
    {
        object? selected = orders.CurrentRow?.Tag;
        if (selected is not SimPair pair)
        { AddLog("请选择一条持仓订单"); return Task.CompletedTask; }
        return RunAsync(() => TradingSession.CloseAsync(
            pair, onlyProfit ?? settings.SmartProfitButton,
            Equals(onlyProfit, true) ? "盈利平仓" : "手动平仓"));
    }

    /// <summary>
    /// Returns at once if another operation holds busy. The open buttons are disabled during the
    /// run, and RefreshView in finally re-enables them only if ordering is ready. Exceptions are
    /// logged with their type and HResult rather than rethrown.
    /// </summary>
    async Task RunAsync(Func<Task<string>> operation)
    {
        if (busy) return; busy = true;
        openFirst.Enabled = openSecond.Enabled = false;
        try
        {
            AddLog(await operation());
        }
        catch (Exception ex)
        { AddLog($"交易操作失败 · {ex.GetType().Name} (0x{ex.HResult:X8}) · {ex.Message}"); }
        finally { busy = false; RefreshView(); }
    }
    /// <summary>
    /// Rebuilds all displayed state from the sessions and connections; the 500 ms timer and every
    /// action call it.
    /// </summary>
    void RefreshView()
    {
        if (!LicenseRuntime.Allowed)
        {
            liveStrategyRunning = false;
            if (licenseWasAllowed) AddLog("授权验证未通过，已停止策略和新开仓 · " + LicenseRuntime.Message);
        }
        licenseWasAllowed = LicenseRuntime.Allowed;
        host.Text = LiveAccountText(settings.HostAccount, liveHost?.Snapshot, liveHost?.Trading, settings.HostSymbol);
        hedge.Text = LiveAccountText(settings.HedgeAccount, liveHedge?.Snapshot, liveHedge?.Trading, settings.HedgeSymbol);
        modeBadge.Text = LicenseRuntime.ExpiryLabel;
        // Priority: missing records show the error, pending recovery shows nothing, a stopped
        // strategy shows readiness or stopped, a running one shows the strategy status or the wait
        // message. The license and tick-fault checks below can override it.
        modeStatus.Text = liveSession is null
            ? executionError
            : liveSession.HasPendingRecovery
                ? ""
                : (!liveStrategyRunning
                    ? (liveSession.Readiness ?? "自动策略已停止")
                    : LiveQuotesReady() ? liveStrategy!.Status : "等待双端有效报价");
        // Manual opening needs all of these; it is also disabled while the automatic strategy
        // runs.
        bool orderingReady = LicenseRuntime.Allowed && !busy
            && liveSession?.Ready == true && LiveQuotesReady()
            && liveTicks.Fault is null && !liveStrategyRunning && liveSession?.HasPendingRecovery != true;
        openSecond.Enabled = openFirst.Enabled = orderingReady;
        if (!LicenseRuntime.Allowed)
            modeStatus.Text = "授权未通过 · 已停止新开仓，保留既有持仓平仓入口 · " + LicenseRuntime.Message;
        if (liveTicks.Fault is { } publicationFault)
        { liveStrategyRunning = false; modeStatus.Text = publicationFault; }
        runStatus.Text = liveStrategyRunning ? "状态: 启动" : "状态: 停止";
        UpdateAccountTip(host, settings.HostAccount, liveHost);
        UpdateAccountTip(hedge, settings.HedgeAccount, liveHedge);
        hostHeading.Text = "代                 主账户                 " + (settings.HostAccount.UnitMode == 1 ? "分" : "元");
        hedgeHeading.Text = "代                 对冲账户                 " + (settings.HedgeAccount.UnitMode == 1 ? "分" : "元");
        symbolStatus.Text = "币名:  " + settings.Symbol;
        exitStatus.Text = "出单模式:  " + (settings.PointsExit ? "点位" : "盈利");
        // The selected pair's host ticket, column and scroll offset are saved before the rows are
        // cleared and restored as the rows are re-added.
        long? selectedTicket = (orders.CurrentRow?.Tag as SimPair)?.Host.Ticket;
        int selectedColumn = orders.CurrentCell?.ColumnIndex ?? 0;
        int horizontalOffset = orders.HorizontalScrollingOffset;
        SimPair[] displayedPairs = liveSession?.Pairs.Where(pair => !pair.Closed).ToArray() ?? [];
        // A failure for one pair becomes NaN, so that row shows the pending-check text and the
        // summed total is non-finite, which switches the header to its pending-check form.
        double currentProfit(SimPair pair)
        {
            try
            {
                return TradingSession.CurrentProfit(pair.Host, true)
                    + TradingSession.CurrentProfit(pair.Hedge, false);
            }
            catch { return double.NaN; }
        }
        double totalProfit = displayedPairs.Sum(currentProfit);
        orders.Columns[11].HeaderText = displayedPairs.Length == 0
            ? "获利: —" : double.IsFinite(totalProfit) ? $"获利: {totalProfit:F2}" : "获利: 待核对";
        orders.Columns[12].HeaderText = !LiveQuotesReady()
            ? "等待双端有效报价"
            : $"Ask: {session.Spread.First:F2}   Bid: {session.Spread.Second:F2}";
        orders.Rows.Clear(); hostOrders.Rows.Clear(); hedgeOrders.Rows.Clear();
        foreach (SimPair item in displayedPairs)
        {
            double profit = currentProfit(item);
            int index = orders.Rows.Add(item.Symbol, item.Host.Direction == 0 ? "主买/对冲卖" : "主卖/对冲买",
                item.Host.Lots.ToString("F2"), item.Host.Ticket, item.Host.OpenPrice.ToString("F4"),
                item.Hedge.Ticket, item.Hedge.OpenPrice.ToString("F4"),
                item.Difference.ToString("F2"), settings.Slot.EntryThreshold.ToString("F2"),
                settings.Slot.ProfitThreshold.ToString("F2"), settings.Slot.LossThreshold.ToString("F2"),
                double.IsFinite(profit) ? profit.ToString("F4") : "待核对", "平仓");
            DataGridViewRow row = orders.Rows[index]; row.Tag = item;
            row.DefaultCellStyle.BackColor = Color.FromArgb(232, 244, 255);
            if (item.Host.Ticket == selectedTicket)
                orders.CurrentCell = row.Cells[selectedColumn];
        }
        // With no open pairs, one placeholder row is shown. Its Tag is null, so the action cell
        // paints the current entry direction, and its text says whether volume is set.
        if (orders.Rows.Count == 0)
        {
            int placeholder = orders.Rows.Add(settings.Symbol, "", settings.Slot.Volume.ToString("F2"),
                "", "", "", "", "", settings.Slot.EntryThreshold.ToString("F2"),
                settings.Slot.ProfitThreshold.ToString("F2"), settings.Slot.LossThreshold.ToString("F2"), "",
                OrderVolumeConfigured ? "无可操作数据" : "未设置手数");
            orders.Rows[placeholder].DefaultCellStyle.BackColor = Color.FromArgb(232, 244, 255);
            orders.ClearSelection();
        }
        orders.HorizontalScrollingOffset = horizontalOffset;
        // Forces the action column to repaint, which recomputes the direction Tags read on mouse
        // down.
        orders.InvalidateColumn(12);
        hostOrders.Columns[0].HeaderText = $"订单号={hostOrders.Rows.Count}";
        hedgeOrders.Columns[0].HeaderText = $"订单号={hedgeOrders.Rows.Count}";
        FillLiveOrders(hostOrders, liveHost); FillLiveOrders(hedgeOrders, liveHedge);
        hostOrders.ClearSelection(); hedgeOrders.ClearSelection();
    }

    /// <summary>
    /// The header cell draws ask and bid with arrows. Placeholder cells compute the entry
    /// direction, store it in the cell Tag for the mouse handlers and colour themselves like the
    /// matching button. Pair cells use the first button's colour with white text.
    /// </summary>
    void PaintOrderAction(object? sender, DataGridViewCellPaintingEventArgs e)
    {
        if (e.ColumnIndex != 12) return;
        e.PaintBackground(e.ClipBounds, true);
        e.Paint(e.ClipBounds, DataGridViewPaintParts.Border);
        Rectangle bounds = Rectangle.Inflate(e.CellBounds, -4, -1);
        if (e.RowIndex == -1 && !LiveQuotesReady())
            TextRenderer.DrawText(e.Graphics, "等待双端有效报价", Font, bounds, Color.DimGray);
        else if (e.RowIndex == -1)
        {
            SpreadFields spread = session.Spread;
            double first = spread.First, second = spread.Second;
            string askValue = $"Ask: {first:F2}  {(first < 0 ? "▼" : "▲")}";
            string bidValue = $"Bid: {second:F2}  {(second < 0 ? "▼" : "▲")}";
            TextRenderer.DrawText(e.Graphics, askValue, Font, bounds,
                first < 0 ? Color.RoyalBlue : Color.Red,
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            // The bid text starts after the measured width of the ask text plus two spaces.
            bounds.X += TextRenderer.MeasureText(askValue + "  ", Font,
                Size.Empty, TextFormatFlags.NoPadding).Width;
            TextRenderer.DrawText(e.Graphics, bidValue, Font, bounds,
                second < 0 ? Color.RoyalBlue : Color.Red,
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
        else
        {
            bool existingPair = orders.Rows[e.RowIndex].Tag is SimPair;
            int? direction = existingPair ? null : OrderEntryDirection();
            orders.Rows[e.RowIndex].Cells[12].Tag = direction;
            Color back = direction switch
            {
                0 => openFirst.BackColor, 1 => openSecond.BackColor,
                _ => existingPair ? openFirst.BackColor : Color.FromArgb(224, 227, 230)
            };
            string text = direction switch
            {
                0 => openFirst.Text, 1 => openSecond.Text, _ => Convert.ToString(e.FormattedValue) ?? ""
            };
            Rectangle fill = Rectangle.Inflate(e.CellBounds, -1, -1);
            using SolidBrush brush = new(back);
            e.Graphics.FillRectangle(brush, fill);
            TextRenderer.DrawText(e.Graphics, text, Font, fill,
                existingPair ? Color.White : Color.Black,
                TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
        }
        e.Handled = true;
    }

    /// <summary>
    /// Newest entry goes first, the list is capped at 200, and the status line always shows the
    /// latest message.
    /// </summary>
    void AddLog(string text)
    {
        status.Text = $"{DateTime.Now:HH:mm:ss}  {text}";
        log.Items.Insert(0, status.Text);
        while (log.Items.Count > 200) log.Items.RemoveAt(log.Items.Count - 1);
    }

    /// <summary>
    /// Draws a glyph into an 18×18 bitmap; the caller owns and disposes it.
    /// </summary>
    static Bitmap MenuIcon(string glyph)
    {
        Bitmap icon = new(18, 18);
        using Graphics graphics = Graphics.FromImage(icon);
#pragma warning disable CA1416 // WinForms is constrained to Windows
        using Font font = new("Segoe UI Symbol", 11F, FontStyle.Bold, GraphicsUnit.Pixel);
        TextRenderer.DrawText(graphics, glyph, font, new Rectangle(0, 0, 18, 18), Color.ForestGreen,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
#pragma warning restore CA1416
        return icon;
    }

    /// <summary>
    /// Dialogs edit a draft; it is saved only on OK, and SaveSettings may still refuse it.
    /// </summary>
    void ShowSettings()
    {
        using SettingsWindow dialog = new(settings);
        if (dialog.ShowDialog(this) == DialogResult.OK) SaveSettings(dialog.Draft);
    }

    void ShowSlotSettings()
    {
        using SlotWindow dialog = new(settings);
        if (dialog.ShowDialog(this) == DialogResult.OK) SaveSettings(dialog.Draft);
    }

    void ShowHistory(bool platformOrders = false)
    {
        using HedDialog dialog = platformOrders
            ? new BrokerHistoryWindow(liveHost, liveHedge)
            : new PairHistoryWindow(liveSession);
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Columns 8, 9 and 10 get a right-aligned marker for entry side, profit exit and loss exit.
    /// With no marker, default painting is left in place.
    /// </summary>
    void PaintOrderPointState(object? sender, DataGridViewCellPaintingEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex is < 8 or > 10) return;
        string state = e.ColumnIndex switch
        {
            8 => settings.Slot.EntrySide switch { 1 => "[全]", 2 => "[左]", 3 => "[右]", _ => "" },
            9 => settings.Slot.ProfitExit ? "[开]" : "",
            _ => settings.Slot.LossExit ? "[开]" : ""
        };
        if (state.Length == 0) return;
        // The full cell is painted first so the marker overlays the normal value.
        e.Paint(e.ClipBounds, DataGridViewPaintParts.All);
        Rectangle bounds = Rectangle.Inflate(e.CellBounds, -5, 0);
        TextRenderer.DrawText(e.Graphics, state, e.CellStyle.Font ?? Font, bounds,
            Color.OrangeRed, TextFormatFlags.VerticalCenter | TextFormatFlags.Right |
                             TextFormatFlags.NoPadding);
        e.Handled = true;
    }

    /// <summary>
    /// When the snapshot is missing or unavailable, the header shows a read failure if the account
    /// is connected, otherwise a dash, and its tooltip carries the error. Otherwise each order
    /// becomes a row tagged with its BrokerOrderRow and given a detail tooltip.
    /// </summary>
    static void FillLiveOrders(DataGridView table, BrokerConnection? connection)
    {
        table.Rows.Clear();
        BrokerOrdersSnapshot? snapshot = connection?.OrdersSnapshot;
        if (snapshot?.Available != true)
        {
            table.Columns[0].HeaderText = connection?.Snapshot.Connected == true
                ? "订单读取失败" : "订单号=—";
            table.Columns[0].ToolTipText = snapshot?.Error ?? "账户未连接";
            return;
        }
        foreach (BrokerOrderRow order in snapshot.Orders)
        {
            DataGridViewRow row = table.Rows[table.Rows.Add(order.Ticket, order.Symbol)];
            row.Tag = order;
            string tip = $"{order.TypeText} · 手数 {order.Lots:0.########}\n开仓价 {order.OpenPrice:0.########}\n利润 {order.Profit:0.########} {order.Currency}\n{order.OpenTime:yyyy-MM-dd HH:mm:ss}";
            foreach (DataGridViewCell cell in row.Cells) cell.ToolTipText = tip;
        }
        table.Columns[0].HeaderText = $"订单号={snapshot.Orders.Count}";
        table.Columns[0].ToolTipText = $"平台实际订单 · 更新于 {snapshot.UpdatedAt:HH:mm:ss}";
        table.ClearSelection();
    }
    /// <summary>
    /// The order is captured when the menu opens, because the timer rebuilds the rows every 500 ms
    /// and the current row may change before an item is clicked.
    /// </summary>
    void AttachOrderMenu(DataGridView table, bool hostSide)
    {
        ContextMenuStrip menu = new();
        BrokerOrderRow? selectedOrder = null;
        menu.Opening += (_, _) =>
            selectedOrder = table.CurrentRow?.Tag as BrokerOrderRow;
        menu.Items.Add("平仓选中真实订单", null, async (_, _) =>
        {
            if (selectedOrder is not { } order) return;
            // The strategy is stopped before closing a single broker order so it cannot react
            // while the close runs.
            liveStrategyRunning = false;
            await RunAsync(() => liveSession?.CloseSingleAsync(order, hostSide)
                ?? Task.FromResult(executionError));
        });
        table.ContextMenuStrip = menu;
        table.CellMouseDown += (_, e) =>
        {
            if (e.Button == MouseButtons.Right && e.RowIndex >= 0 && e.ColumnIndex >= 0)
            {
                table.CurrentCell = table.Rows[e.RowIndex].Cells[e.ColumnIndex];
            }
        };
        FormClosed += (_, _) => menu.Dispose();
    }
    /// <summary>
    /// The loader reads spreadHistory and SpreadSeries each time it is called; if the store was
    /// disposed after a failed flush, it returns an empty list.
    /// </summary>
    void ShowSpreadHistory()
    {
        if (spreadHistory is null)
        { AddLog("点差历史存储当前不可用，请检查文件权限后重启程序"); return; }
        using SpreadChartWindow window = new(date => spreadHistory?.Load(SpreadSeries, date) ?? []);
        window.ShowDialog(this);
    }
    /// <summary>
    /// Refused while the live session is busy. The strategy is stopped before the busy check, so
    /// even a refused attempt leaves it off.
    /// </summary>
    void ShowAccount(bool isHedge)
    {
        if (liveSession?.IsBusy == true) { AddLog("真实交易请求正在处理"); return; }
        liveStrategyRunning = false;
        if (busy) { AddLog("交易操作尚未完成，请稍后切换账户"); return; }
        if (brokerDirectory is null)
        {
            AddLog("平台目录不可用，请检查 broker-servers.json 后重启");
            return;
        }
        using AccountLoginWindow dialog = new(
            isHedge ? settings.HedgeAccount : settings.HostAccount, brokerDirectory,
            isHedge ? settings.HedgeSymbol : settings.HostSymbol);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The account draft goes into a copy, so the current settings stay unchanged if saving
        // fails.
        DesktopSettings updated = settings.Copy();
        if (isHedge) updated.HedgeAccount = dialog.Draft; else updated.HostAccount = dialog.Draft;
        // When saving is refused, the new connection is disposed and the old one is kept.
        if (!SaveSettings(updated))
        {
            dialog.Connection?.Dispose();
            return;
        }
        if (isHedge) { liveHedge?.Dispose(); liveHedge = dialog.Connection; }
        else { liveHost?.Dispose(); liveHost = dialog.Connection; }
        // Rebinding moves the tick handlers to the new connection and starts a new generation,
        // with empty quote history.
        RebindLiveTicks(); quoteHistory = new();
        quotes.Rows.Clear(); RefreshView();
        AddLog("账户连接已确认 · 交易权限以券商返回为准，自动策略关闭");
    }

    /// <summary>
    /// Busy sessions and account identity changes while pairs are open are rejected by throwing
    /// InvalidDataException, which shares the message box path. The file is written before anything
    /// in memory changes, so a failed write leaves the settings unchanged.
    /// </summary>
    bool SaveSettings(DesktopSettings updated)
    {
        try
        {
            if (busy || liveSession?.IsBusy == true)
                throw new InvalidDataException("交易请求未完成，暂不能修改设置");
            if (liveSession?.Pairs.Any(p => !p.Closed) == true &&
                (BrokerConnection.ExecutionIdentity(updated.HostAccount) != BrokerConnection.ExecutionIdentity(settings.HostAccount) ||
                 BrokerConnection.ExecutionIdentity(updated.HedgeAccount) != BrokerConnection.ExecutionIdentity(settings.HedgeAccount)))
                throw new InvalidDataException("存在真实交易记录，请先处理并确认平仓，再切换账户身份");
            bool symbolChanged = updated.Symbol != settings.Symbol
                || updated.HostSymbol != settings.HostSymbol || updated.HedgeSymbol != settings.HedgeSymbol;
            updated.Save(settingsPath);
            liveStrategyRunning = false;
            // On a symbol change, ticks are unbound and candles flushed while settings still hold
            // the old symbol, so no old-symbol tick mixes into the new series; the connections
            // then switch symbols.
            if (symbolChanged)
            {
                UnbindLiveTicks(); FlushTickCandles();
                liveHost?.ChangeTradeSymbol(updated.HostSymbol);
                liveHedge?.ChangeTradeSymbol(updated.HedgeSymbol);
                quotes.Rows.Clear();
            }
            settings = updated;
            session.ApplySettings(settings);
            RebindLiveTicks();
            // Setting the spinner fires its ValueChanged handler, which writes the clamped count
            // back into settings.EntryCount.
            quantity.Value = Math.Clamp(settings.EntryCount, quantity.Minimum, quantity.Maximum);
            quoteHistory = new();
            RefreshView();
            AddLog(symbolChanged ? "品种已保存 · 保留账户连接 · 自动策略已停止" : "设置已保存 · 自动策略关闭");
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            MessageBox.Show(this, "设置保存失败\n" + ex.Message);
            return false;
        }
    }
    /// <summary>
    /// True only when both sides are connected, have a quote with a receive time that BrokerHealth
    /// counts as fresh, and the buffer holds a ready paired tick.
    /// </summary>
    bool LiveQuotesReady()
    {
        if (liveHost?.Snapshot is not { Connected: true, Quote: { } host, QuoteReceivedAt: { } hostAt }
            || liveHedge?.Snapshot is not { Connected: true, Quote: { } hedge, QuoteReceivedAt: { } hedgeAt }
            || !BrokerHealth.FreshQuote(hostAt, DateTime.Now) || !BrokerHealth.FreshQuote(hedgeAt, DateTime.Now))
            return false;
        return liveTicks.ReadyLatest is not null;
    }

    /// <summary>
    /// Detaches from the connections recorded at bind time, not from the current liveHost and
    /// liveHedge.
    /// </summary>
    void UnbindLiveTicks()
    {
        if (tickHost is not null && hostTickHandler is not null)
            tickHost.TickReceived -= hostTickHandler;
        if (tickHedge is not null && hedgeTickHandler is not null)
            tickHedge.TickReceived -= hedgeTickHandler;
        tickHost = tickHedge = null;
        hostTickHandler = hedgeTickHandler = null;
    }

    /// <summary>
    /// Flushes candles, then resets the buffer, gate, session history and quote history. The new
    /// generation is captured by both handlers, and a Publish that returns true schedules a drain.
    /// </summary>
    void RebindLiveTicks()
    {
        UnbindLiveTicks();
        FlushTickCandles();
        long generation = liveTicks.Reset();
        tickEvaluation.Reset();
        session.ResetQuoteHistory();
        quoteHistory = new();
        tickHost = liveHost;
        tickHedge = liveHedge;
        hostTickHandler = tick =>
        { if (liveTicks.Publish(generation, true, tick)) ScheduleTickDrain(); };
        hedgeTickHandler = tick =>
        { if (liveTicks.Publish(generation, false, tick)) ScheduleTickDrain(); };
        tickHost?.AttachTickHandler(hostTickHandler);
        tickHedge?.AttachTickHandler(hedgeTickHandler);
    }

    /// <summary>
    /// Can run on a broker thread. The Interlocked swap allows at most one queued drain. If
    /// BeginInvoke throws because the handle is gone, the flag is reset so later ticks can schedule
    /// again.
    /// </summary>
    void ScheduleTickDrain()
    {
        if (IsDisposed || !IsHandleCreated || Interlocked.Exchange(ref tickDrainPosted, 1) != 0) return;
        try { BeginInvoke(DrainLiveTicks); }
        catch (InvalidOperationException) { Interlocked.Exchange(ref tickDrainPosted, 0); }
    }

    /// <summary>
    /// The flag is cleared first, so ticks arriving during the drain queue another pass. Each pass
    /// handles at most 256 ticks to keep the UI responsive and reschedules if more are pending. Any
    /// failure faults the buffer, which blocks new openings.
    /// </summary>
    void DrainLiveTicks()
    {
        Interlocked.Exchange(ref tickDrainPosted, 0);
        if (IsDisposed) return;
        try
        {
            for (int consumed = 0; consumed < 256 && liveTicks.TryTake(out PairedTick? tick); consumed++)
            {
                if (tick is null) continue;
                // Each tick updates session quotes, the quote history and the minute candle, is
                // acknowledged, is rendered while the timer runs, and is offered for evaluation.
                session.UseQuotes(tick.Host, tick.Hedge, tick.ReceivedAt, recordEveryTick: true);
                quoteHistory.Append(session.Spread, LocalQuotePolicy.Capacity(settings));
                AccumulateTickCandle(tick.ReceivedAt, session.Spread);
                liveTicks.Acknowledge(tick);
                if (timer.Enabled) RenderLiveQuotes(tick);
                TryEvaluateLatestTick();
            }
            if (liveTicks.Fault is not null) liveStrategyRunning = false;
            if (timer.Enabled)
            {
                orders.Columns[12].HeaderText = !LiveQuotesReady()
                    ? "等待双端有效报价"
                    : $"Ask: {session.Spread.First:F2}   Bid: {session.Spread.Second:F2}";
                orders.InvalidateColumn(12);
            }
            if (liveTicks.Counts.Pending > 0) ScheduleTickDrain();
            // Evaluated again after the loop, because skipped ticks and header updates may have
            // left the latest tick ready.
            TryEvaluateLatestTick();
        }
        catch (Exception ex)
        {
            liveStrategyRunning = false;
            liveTicks.Fail("Tick处理失败，已停止新开仓 · " + ex.GetType().Name);
            AddLog("Tick处理失败 · " + ex.Message);
        }
    }

    /// <summary>
    /// Evaluation is skipped while busy, faulted, unlicensed, with quotes not ready, or while any
    /// dialog owned by this form is visible. Only the newest ready tick is used, and only with
    /// nothing pending; the gate applies the speed setting.
    /// </summary>
    void TryEvaluateLatestTick()
    {
        if (!liveStrategyRunning || busy || liveStrategy is null || liveTicks.Fault is not null
            || !LicenseRuntime.Allowed
            || OwnedForms.Any(form => form.Visible) || !LiveQuotesReady()) return;
        PairedTick? tick = liveTicks.ReadyLatest;
        if (tick is null || liveTicks.Counts.Pending != 0 || !liveTicks.IsLatest(tick)
            || !tickEvaluation.TryBegin(tick.Sequence, settings.EvaluationSpeed)) return;
        liveTicks.Evaluated();
        // Runs without being awaited; EvaluateLiveTickAsync holds busy until it finishes.
        _ = EvaluateLiveTickAsync(tick);
    }

    /// <summary>
    /// The strategy gets the settings and the host-minus-hedge tick time difference. When it
    /// finishes, a newer tick that arrived meanwhile triggers another drain so it gets evaluated.
    /// </summary>
    async Task EvaluateLiveTickAsync(PairedTick tick)
    {
        busy = true;
        try
        {
            string? result = await liveStrategy!.TickAsync(settings, tick.HostAt - tick.HedgeAt);
            if (liveStrategy.StoppedBySlippage) liveStrategyRunning = false;
            if (!IsDisposed && result is not null) AddLog(result);
        }
        catch (Exception ex)
        {
            liveStrategyRunning = false;
            if (!IsDisposed)
                AddLog("Tick策略失败，已停止自动策略 · " + ex.Message);
        }
        finally
        {
            busy = false;
            tickEvaluation.End();
            if (!IsDisposed && liveTicks.Latest?.Sequence is { } latestSequence
                && latestSequence > tick.Sequence)
                ScheduleTickDrain();
        }
    }

    /// <summary>Accumulates one-minute spread candles for the spread history.</summary>
    void AccumulateTickCandle(DateTime received, SpreadFields spread)
    {
        if (spreadHistory is null) return;
        DateTime bucket = new(received.Year, received.Month, received.Day, received.Hour, received.Minute, 0,
            DateTimeKind.Local);
        string series = SpreadSeries;
        string id = $"{series}:{bucket:yyyyMMddHHmm}";
        if (pendingTickCandles.TryGetValue(id, out SpreadCandle? candle))
        {
            candle.Ask.Append(spread.First);
            candle.Bid.Append(spread.Second);
            return;
        }
        pendingTickCandles.Add(id, new SpreadCandle
        {
            Id = id, Symbol = series, Time = bucket,
            Ask = CandleValues.First(spread.First), Bid = CandleValues.First(spread.Second)
        });
    }

    /// <summary>
    /// Candles are merged in time order. On failure, the store is disposed and set to null, so
    /// history stays off until restart. Pending candles are cleared either way, so a failed batch
    /// is dropped.
    /// </summary>
    void FlushTickCandles()
    {
        if (pendingTickCandles.Count == 0) return;
        try { spreadHistory?.MergeBatch([.. pendingTickCandles.Values.OrderBy(c => c.Time)]); }
        catch (Exception ex)
        {
            spreadHistory?.Dispose(); spreadHistory = null;
            AddLog("Tick历史保存失败 · " + ex.Message);
        }
        finally { pendingTickCandles.Clear(); }
    }

    /// <summary>
    /// Only draws while the strategy runs. Timer calls pass no tick and skip while ticks are
    /// pending. Speed 0 throttles to 500 ms and speed 1 to 200 ms, so at speed 1 a render 150 ms
    /// after the last is skipped; other speeds do not throttle.
    /// </summary>
    void RenderLiveQuotes(PairedTick? tick = null)
    {
        if (!liveStrategyRunning) return;
        quotes.Visible = true;
        if (tick is null && liveTicks.Counts.Pending > 0) return;
        int interval = settings.EvaluationSpeed switch { 0 => 500, 1 => 200, _ => 0 };
        long now = Stopwatch.GetTimestamp();
        if (interval > 0 && lastQuoteRender is long previous &&
            Stopwatch.GetElapsedTime(previous, now).TotalMilliseconds < interval) return;
        DateTime localNow = DateTime.Now;
        // For a drained tick, freshness is judged from that tick's own timestamps instead of the
        // connection snapshots.
        bool quotesReady = tick is not null
            ? liveHost?.Snapshot.Connected == true && liveHedge?.Snapshot.Connected == true
              && BrokerHealth.FreshQuote(tick.HostAt, localNow)
              && BrokerHealth.FreshQuote(tick.HedgeAt, localNow)
            : LiveQuotesReady();
        // At unthrottled speed the drain renders every tick, so the timer does not redraw a list
        // that already has rows.
        if (quotesReady && tick is null && interval == 0 && quotes.Rows.Count > 0) return;
        lastQuoteRender = now;
        quotes.Rows.Clear();
        if (!quotesReady || liveTicks.Fault is not null) return;
        foreach (SpreadFields value in quoteHistory.Snapshot())
            quotes.Rows.Add(
                $"{value.First:F2}   {(value.First < 0 ? "▼" : "▲")}",
                $"{value.Second:F2}   {(value.Second < 0 ? "▼" : "▲")}");
        quotes.ClearSelection();
    }

    /// <summary>
    /// A quote is shown only if the account is connected and the quote is fresh; the status line
    /// separates connected and allowed, connected but restricted, and unavailable.
    /// </summary>
    static string LiveAccountText(AccountSettings account, BrokerSnapshot? value, TradeCapability? capability, string symbol)
    {
        string platform = account.Platform == 0 ? "MT4" : "MT5";
        if (value is null)
            return $"平台类型: {platform}\n用户ID: —\n账户余额: —\n账户利润: —\n可预付款: —\n账户信用: —" +
                   "\nASK: —\nBID: —\n状态: 未连接\n登录耗时: —";
        DateTime? quoteReceivedAt = value.Connected ? value.QuoteReceivedAt : null;
        QuoteFields? displayedQuote = quoteReceivedAt is { } receivedAt
                                       && BrokerHealth.FreshQuote(receivedAt, DateTime.Now)
            ? value.Quote : null;
        string quote = value is { Connected: true, Quote: null }
            ? value.Error.Length > 0 ? "订阅异常: " + symbol : "等待报价: " + symbol
            : BrokerHealth.QuoteStatus(value, DateTime.Now);
        return $"平台类型: {platform}\n用户ID: {value.UserId:0}\n账户余额: {value.Balance:F4}\n" +
               $"账户利润: {value.Profit:F4}\n可预付款: {value.FreeMargin:F4}\n账户信用: {value.Credit:F4}\n" +
               $"ASK: {displayedQuote?.Ask.ToString("F4") ?? "—"}\nBID: {displayedQuote?.Bid.ToString("F4") ?? "—"}\n" +
               $"状态: {(value.Connected ? capability?.Allowed == true ? "连接成功" : "交易受限" : "连接不可用")}\n" +
               $"登录耗时: {value.LoginSeconds:F2}秒\n{quote}";
    }

    ContextMenuStrip AccountMenu(bool isHedge)
    {
        ContextMenuStrip menu = new();
        menu.Items.Add("修改登录", null, (_, _) => ShowAccount(isHedge));
        // Enabled only when that side has a connection, set each time the menu opens.
        ToolStripItem disconnect = menu.Items.Add("断开此账户", null, (_, _) =>
        {
            if (busy || liveSession?.IsBusy == true) return;
            liveStrategyRunning = false;
            if (isHedge) { liveHedge?.Dispose(); liveHedge = null; }
            else { liveHost?.Dispose(); liveHost = null; }
            RebindLiveTicks();
            quoteHistory = new(); quotes.Rows.Clear(); RefreshView();
            AddLog(isHedge ? "对冲账户连接已关闭" : "主账户连接已关闭");
        });
        menu.Opening += (_, _) => disconnect.Enabled = (isHedge ? liveHedge : liveHost) is not null;
        return menu;
    }

    /// <summary>
    /// Skips SetToolTip when the text is unchanged, since RefreshView calls this on every timer
    /// tick.
    /// </summary>
    void UpdateAccountTip(Control card, AccountSettings account, BrokerConnection? connection)
    {
        BrokerSnapshot? value = connection?.Snapshot;
        string tip = $"平台: {account.Broker}\n服务器: {account.Server}\n地址: {connection?.Endpoint ?? "未连接"}\n右键可修改登录或断开此账户";
        if (value is not null && !string.IsNullOrWhiteSpace(value.Error)) tip += "\n" + value.Error;
        TradeCapability? capability = connection?.Trading;
        if (capability is not null && !capability.Allowed) tip += "\n" + capability.Reason;
        if (tips.GetToolTip(card) != tip) tips.SetToolTip(card, tip);
    }

    static TableLayoutPanel GridLayout(int columns, int rows) => new()
    {
        Dock = DockStyle.Fill, ColumnCount = columns, RowCount = rows, Margin = Padding.Empty, Padding = Padding.Empty
    };
    /// <summary>
    /// Read-only single-row selection grid; each column's name equals its header text.
    /// </summary>
    static DataGridView Table(params string[] headers)
    {
        DataGridView table = new()
        {
            Dock = DockStyle.Fill, Margin = Padding.Empty, BackgroundColor = Workspace, AllowUserToAddRows = false,
            AllowUserToDeleteRows = false, ReadOnly = true, RowHeadersVisible = false, MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect, BorderStyle = BorderStyle.FixedSingle,
            CellBorderStyle = DataGridViewCellBorderStyle.Single, EnableHeadersVisualStyles = false,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            ColumnHeadersHeight = 28, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None
        };
        table.ColumnHeadersDefaultCellStyle.BackColor = Workspace;
        table.ColumnHeadersDefaultCellStyle.SelectionBackColor = Workspace;
        table.ColumnHeadersDefaultCellStyle.SelectionForeColor = Color.Black;
        table.ColumnHeadersDefaultCellStyle.Font = new Font("Microsoft YaHei UI", 9F);
        table.DefaultCellStyle.BackColor = Workspace;
        table.DefaultCellStyle.SelectionBackColor = Color.FromArgb(209, 222, 241);
        table.DefaultCellStyle.SelectionForeColor = Color.Black;
        table.GridColor = Color.FromArgb(171, 176, 181);
        table.RowTemplate.Height = 32;
        foreach (string header in headers) table.Columns.Add(header, header);
        return table;
    }
    static Panel AccountCard(string title, Label body, Label heading)
    {
        Panel frame = new() { Width = 210, Height = 226, BackColor = Color.FromArgb(179, 235, 203), Padding = new Padding(3), Margin = new Padding(0,0,6,0) };
        Panel inner = new() { Dock = DockStyle.Fill, BackColor = Workspace };
        body.Dock = DockStyle.Fill; body.Padding = new Padding(9, 1, 0, 0);
        // RefreshView later replaces this text, choosing the unit from the account's UnitMode.
        heading.Text = "代                 " + title + "                 元";
        heading.Dock = DockStyle.Top; heading.Height = 22; heading.TextAlign = ContentAlignment.MiddleCenter;
        heading.BackColor = Accent; heading.ForeColor = Color.White;
        // The body is added before the heading, so the top-docked heading claims its strip first
        // and the body fills the rest.
        inner.Controls.Add(body); inner.Controls.Add(heading); frame.Controls.Add(inner);
        return frame;
    }
    static Label Badge(string text, Color color) => new() { Text = text, AutoSize = true, BackColor = color, ForeColor = Color.White, Padding = new Padding(3, 2, 3, 2), Margin = new Padding(0, 1, 2, 0) };
    static Label StatusField(string text) { Label label = new() { Text = text }; StyleStatus(label); return label; }
    static void StyleStatus(Label label) { label.AutoSize = true; label.Padding = new Padding(4, 5, 4, 4); label.BorderStyle = BorderStyle.FixedSingle; label.Margin = Padding.Empty; }
    static Button SmallButton(string text, Color background, Color foreground)
    {
        return new() { Text = text, AutoSize = true, Height = 24, FlatStyle = FlatStyle.Flat, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(35, 22), BackColor = background, ForeColor = foreground, Margin = new Padding(1, 0, 1, 0), Padding = Padding.Empty };
    }
    static Button TitleButton(string text, Action action)
    {
        Button button = new() { Text = text, Width = 34, Height = 28, FlatStyle = FlatStyle.Flat, Margin = Padding.Empty };
        button.FlatAppearance.BorderSize = 0;
        button.Click += (_, _) => action();
        return button;
    }
}
