/*
 * Runs the main window end to end against an in-process broker host built from Config, with a host
 * account on one server and a hedge account on the other. Start points the data directory variable
 * at a new temp folder and hands LicenseRuntime an active result before building the window; Open
 * starts the host, applies optional settings, then logs in host and hedge through Login. Private
 * fields and methods are reached by reflection, and every test runs inside DialogTests.Ui to share
 * its UI thread, message-box capture and cleanup.
 */
using System.Reflection;
using StandInBroker;

namespace HedDesktop.Tests;

/// <summary>
/// The main window behind the licence (the test hands LicenseRuntime.Use an active result), with
/// both accounts logged in to the stand-in broker server the way ShowAccount joins a login.
/// </summary>
public class MainWindowTests
{
    // Spreads of 5.00 keep every fresh pair at a loss whatever the quotes do meanwhile.
    const string Config = """
        { "directoryPort": 0, "servers": [
          { "platform": 0, "company": "Alpha Markets", "name": "Alpha-Test", "port": 0,
            "accounts": [ { "user": 41001, "password": "alpha41", "balance": 10000 } ],
            "symbols": [ { "name": "XAUUSD", "bid": 2400, "spread": 5, "digits": 2, "contractSize": 100 } ] },
          { "platform": 1, "company": "Beta Capital", "name": "Beta-Test", "port": 0,
            "accounts": [ { "user": 51001, "password": "beta51", "balance": 20000 } ],
            "symbols": [ { "name": "XAUUSD", "bid": 2401.2, "spread": 5, "digits": 2, "contractSize": 100 } ] } ] }
        """;

    static object? Get(object owner, string name) => DialogTests.Field(owner, name);

    /// <summary>
    /// A wrong name throws; an async method returns its Task, which callers cast to observe.
    /// </summary>
    static object? Call(object owner, string name, params object?[] arguments) =>
        owner.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(owner, arguments);

    static void Pump(Func<bool> until, int milliseconds = 15000) => DialogTests.Pump(until, milliseconds);

    /// <summary>
    /// XDG_DATA_HOME is process-wide and stays on this folder until the next Start, so a MainWindow
    /// built later without Start sees the same value.
    /// </summary>
    static MainWindow Start()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME",
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"hed-main-{Guid.NewGuid():N}")).FullName);
        LicenseRuntime.Use(new("test@example.invalid", "test"),
            new("active", ServerTime: DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
        var window = new MainWindow();
        window.Show();
        return window;
    }

    /// <summary>What ShowAccount does once the login dialog returns a connection.</summary>
    static void Login(MainWindow window, TradeServer server, long user, string password, bool hedge)
    {
        // Settings are saved with the account before the connection goes into liveHost or
        // liveHedge, and only then are ticks rebound and the view refreshed.
        var account = BrokerConnectionTests.Login(server, user);
        var connection = Task.Run(() => BrokerConnection.ConnectAsync(account, password, "XAUUSD", default)).GetAwaiter().GetResult();
        var updated = ((DesktopSettings)Get(window, "settings")!).Copy();
        if (hedge) updated.HedgeAccount = account; else updated.HostAccount = account;
        Assert.True((bool)Call(window, "SaveSettings", updated)!);
        window.GetType().GetField(hedge ? "liveHedge" : "liveHost", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(window, connection);
        Call(window, "RebindLiveTicks");
        Call(window, "RefreshView");
    }

    sealed class Desk(BrokerHost host, MainWindow window) : IDisposable
    {
        public BrokerHost Host => host;
        public MainWindow Window => window;
        /// <summary>
        /// The window is disposed before the host.
        /// </summary>
        public void Dispose() { window.Dispose(); host.Dispose(); }
    }

    /// <summary>
    /// Config asks for port 0, so servers get their ports when the host starts, before Login reads
    /// them; configure runs before the logins.
    /// </summary>
    static Desk Open(Action<DesktopSettings>? configure = null)
    {
        var host = BrokerHost.Load(Config);
        host.Start();
        var window = Start();
        if (configure is not null)
        {
            var updated = ((DesktopSettings)Get(window, "settings")!).Copy();
            configure(updated);
            Assert.True((bool)Call(window, "SaveSettings", updated)!);
        }
        Login(window, host.Servers[0], 41001, "alpha41", false);
        Login(window, host.Servers[1], 51001, "beta51", true);
        return new(host, window);
    }

    static LiveTradingSession Session(MainWindow window) => (LiveTradingSession)Get(window, "liveSession")!;
    static string Status(MainWindow window) => ((Label)Get(window, "status")!).Text;
    static DataGridView Orders(MainWindow window) => (DataGridView)Get(window, "orders")!;

    /// <summary>
    /// Waits for the open button, clicks it, then waits until an unclosed pair exists and the
    /// window is not busy; Single fails if more than one pair is open.
    /// </summary>
    static SimPair OpenFirst(MainWindow window)
    {
        var open = (Button)Get(window, "openFirst")!;
        Pump(() => open.Enabled);
        open.PerformClick();
        Pump(() => Session(window).Pairs.Any(pair => !pair.Closed) && !(bool)Get(window, "busy")!);
        return Session(window).Pairs.Single(pair => !pair.Closed);
    }

    [Fact]
    public void SettingsSavedByTheWindowAreReadAtTheNextStart() => DialogTests.Ui(_ =>
    {
        // The new window, built without Start, must read the settings file the first one saved.
        using var window = Start();
        var updated = ((DesktopSettings)Get(window, "settings")!).Copy();
        updated.Symbol = "GOLD";
        updated.Slot.Volume = 0.3m;
        Assert.True((bool)Call(window, "SaveSettings", updated)!);
        window.Close();

        using var reopened = new MainWindow();
        var loaded = (DesktopSettings)Get(reopened, "settings")!;
        Assert.Equal(("GOLD", 0.3m), (loaded.Symbol, loaded.Slot.Volume));
    });

    [Fact]
    public void BothAccountCardsShowTheirQuotesAndTheSpreadIsShownAndRecorded() => DialogTests.Ui(_ =>
    {
        using var desk = Open();
        var (host, window) = (desk.Host, desk.Window);
        var (hostCard, hedgeCard) = ((Label)Get(window, "host")!, (Label)Get(window, "hedge")!);
        // Column 12's header and both cards fill from live quotes, so the wait covers the first
        // ticks.
        var header = Orders(window).Columns[12];
        Pump(() => hostCard.Text.Contains("连接成功") && hedgeCard.Text.Contains("连接成功") && header.HeaderText.StartsWith("Ask:")
            && hostCard.Text.Contains("ASK: 24") && hedgeCard.Text.Contains("BID: 24"));
        Assert.Contains("用户ID: 41001", hostCard.Text);
        Assert.Contains("用户ID: 51001", hedgeCard.Text);

        // Spread samples are stored per series and day; the wait ends once today's series has any.
        var history = (SpreadHistoryStore)Get(window, "spreadHistory")!;
        var series = (string)window.GetType().GetProperty("SpreadSeries", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window)!;
        Pump(() => history.Load(series, DateTime.Today).Count > 0);

        ((Label)Get(window, "host")!).ContextMenuStrip!.Items.Cast<ToolStripItem>().Single(item => item.Text == "断开此账户").PerformClick();
        // The host card's "断开此账户" item disconnects only that account, and the card shows it at
        // once without pumping.
        Assert.Contains("状态: 未连接", hostCard.Text);
    });

    [Fact]
    public void ManualOpenJournalsBothLegsAndProfitOnlyCloseRefusesALosingPair() => DialogTests.Ui(_ =>
    {
        using var desk = Open(settings => settings.Slot.Volume = 0.01m);
        var (host, window) = (desk.Host, desk.Window);
        var pair = OpenFirst(window);
        // Substring(10) skips the first ten characters of the status line.
        Assert.StartsWith("双边真实成交", Status(window).Substring(10));
        var journal = File.ReadAllText(Path.Combine(EditionStorage.DataDirectory, "live-trades.json"));
        Assert.Contains(pair.Host.Ticket.ToString(), journal);
        Assert.Contains(pair.Hedge.Ticket.ToString(), journal);

        Orders(window).CurrentCell = Orders(window).Rows[0].Cells[0];
        // Each poll starts a new profit-only close and passes once one has completed and the
        // status says "未盈利"; the pair, kept at a loss by the spreads, stays open.
        Pump(() => ((Task)Call(window, "CloseSelectedAsync", true)!).IsCompleted && Status(window).Contains("未盈利"));
        Assert.False(Session(window).Pairs.Single().Closed);

        Orders(window).CurrentCell = Orders(window).Rows[0].Cells[0];
        // Null closes without the profit condition, and the settled pair carries "手动平仓".
        Call(window, "CloseSelectedAsync", (bool?)null);
        Pump(() => Session(window).Pairs.Single().Closed);
        var settled = Assert.Single(Session(window).HistorySnapshot());
        Assert.Equal("手动平仓", settled.CloseNote);
    });

    [Fact]
    public void AutomaticStrategyOpensAndClosesOnTicksByTheSettings() => DialogTests.Ui(_ =>
    {
        using var desk = Open(settings =>
        {
            // EntrySide 1, an entry threshold of -1,000,000 and a loss exit at 1,000,000 are set
            // so the first ticks open a pair and close it by the loss rule, noted "止损平仓".
            settings.Slot.Volume = 0.01m;
            settings.Slot.EntrySide = 1;
            settings.Slot.EntryThreshold = -1_000_000;
            settings.Slot.LossExit = true;
            settings.Slot.LossThreshold = 1_000_000;
        });
        var window = desk.Window;
        var menu = ((Label)Get(window, "runStatus")!).ContextMenuStrip!;
        Pump(() => ((Button)Get(window, "openFirst")!).Enabled);
        // Menu item 0 toggles the strategy: the first click starts it, the second stops it.
        menu.Items[0].PerformClick();
        Pump(() => ((Label)Get(window, "runStatus")!).Text == "状态: 启动");
        Pump(() => ((DataGridView)Get(window, "quotes")!).Rows.Count > 0);
        // Up to 30 s are allowed for ticks to open and settle a pair.
        Pump(() => Session(window).HistorySnapshot().Count > 0, 30000);
        Assert.Equal("止损平仓", Session(window).HistorySnapshot()[0].CloseNote);

        menu.Items[0].PerformClick();
        Assert.Equal("状态: 停止", ((Label)Get(window, "runStatus")!).Text);
    });

    [Fact]
    public void OneBrokerOrderClosesFromTheOrderTable() => DialogTests.Ui(_ =>
    {
        using var desk = Open(settings => settings.Slot.Volume = 0.01m);
        var (host, window) = (desk.Host, desk.Window);
        var pair = OpenFirst(window);
        var table = (DataGridView)Get(window, "hostOrders")!;
        // The table is rebuilt every 500 ms; the menu takes the row selected when it opens.
        Pump(() =>
        {
            // Each poll that finds one row and an idle window selects it and runs the menu's first
            // item, until the status confirms the close.
            if (Status(window).Contains("所选真实订单平仓已确认")) return true;
            if (table.Rows.Count == 1 && !(bool)Get(window, "busy")!)
            {
                table.CurrentCell = table.Rows[0].Cells[0];
                table.ContextMenuStrip!.Show(table, Point.Empty);
                table.ContextMenuStrip.Items[0].PerformClick();
            }
            return false;
        });
        var hedgeTable = (DataGridView)Get(window, "hedgeOrders")!;
        // Closing one broker order leaves the hedge leg open, so its ticket is still listed.
        Pump(() => table.Rows.Count == 0);
        Assert.Equal(pair.Hedge.Ticket, (long)Assert.Single(hedgeTable.Rows.Cast<DataGridViewRow>()).Cells[0].Value);
    });

    [Fact]
    public void UpdateCheckSaysItsServerCannotBeReached() => DialogTests.Ui(boxes =>
    {
        using var window = Start();
        // The silent check at start runs first; a request made meanwhile is dropped.
        Pump(() => !(bool)Get(window, "checkingUpdate")!, 30000);
        // The explicit check reports the unreachable server in a box titled "软件更新", which Ui's
        // timer records.
        Call(window, "CheckForUpdateAsync", true);
        Pump(() => boxes.Contains("软件更新"), 30000);
    });
}
