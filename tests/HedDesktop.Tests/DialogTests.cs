/*
 * Drives each desktop dialog from a test by queuing the test body onto one long-lived STA thread,
 * showing the dialog non-modally, and then setting its controls and clicking its buttons, found by
 * text or kind. A 50 ms timer inside Ui closes every modal form that opens meanwhile and records
 * its title, so a refusal shows up as a growing count in the boxes list instead of blocking the
 * thread. Pump spins the message loop so that timers, validation and async continuations get to
 * run. After each body, Ui disposes every open form and deletes the directories TempDirectory
 * handed out, so no test sees another's windows or files.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HedDesktop.Tests;

/// <summary>
/// Each dialog shown (not modal) on the shared UI thread and driven through its controls. A
/// message box a refusal opens is closed by a timer and counted.
/// </summary>
public class DialogTests
{
    // Mono's WinForms serves one UI thread well: every window test in the run shares this one.
    static readonly BlockingCollection<Action> UiWork = StartUiThread();

    /// <summary>
    /// Starts the single consumer thread, which runs queued actions one at a time and in order for
    /// the life of the process; as a background thread it never keeps the run alive.
    /// </summary>
    static BlockingCollection<Action> StartUiThread()
    {
        var work = new BlockingCollection<Action>();
        var thread = new Thread(() => { foreach (var item in work.GetConsumingEnumerable()) item(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }

    /// <summary>
    /// Runs body on the UI thread and blocks the caller until it finishes; an exception from body
    /// is rethrown here with its original stack, after the cleanup has still run.
    /// </summary>
    internal static void Ui(Action<List<string>> body)
    {
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        UiWork.Add(() =>
        {
            var boxes = new List<string>();
            // The timer lives on the UI thread, so it only ticks while messages are pumped, either
            // by Pump or Show or inside the modal loop of a box itself, which is how a blocking
            // box gets closed and returns.
            using var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (_, _) =>
            {
                // Only modal forms are closed; the dialog under test was opened with Show, so it
                // is not Modal and stays up. ToArray takes a copy before any form is closed.
                foreach (var box in Application.OpenForms.Cast<Form>().Where(form => form.Modal).ToArray())
                { boxes.Add(box.Text); box.Close(); }
            };
            timer.Start();
            try { body(boxes); } catch (Exception e) { error = e; }
            // Cleanup runs whether or not body threw, and Temporary is only touched on this
            // thread.
            foreach (var form in Application.OpenForms.Cast<Form>().ToArray()) form.Dispose();
            foreach (var directory in Temporary) Directory.Delete(directory, true);
            Temporary.Clear();
            done.Set();
        });
        done.Wait();
        if (error is not null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    /// <summary>
    /// Pumps messages every 10 ms until the condition holds or the time runs out; the loop runs at
    /// least once even if the condition is already true, and the final check fails the test on
    /// timeout instead of hanging.
    /// </summary>
    internal static void Pump(Func<bool> until, int milliseconds = 15000)
    {
        var wait = System.Diagnostics.Stopwatch.StartNew();
        do { Application.DoEvents(); Thread.Sleep(10); }
        while (!until() && wait.ElapsedMilliseconds < milliseconds);
        Assert.True(until(), "condition not met in time");
    }

    /// <summary>
    /// Show instead of ShowDialog leaves the UI thread to the test body; one DoEvents lets the load
    /// and layout messages run before controls are searched.
    /// </summary>
    static T Show<T>(T dialog) where T : Form
    {
        dialog.Show();
        Application.DoEvents();
        return dialog;
    }

    /// <summary>
    /// Depth-first, each control before its children in Controls order, so Texts(dialog)[0] is the
    /// first text box in the tree.
    /// </summary>
    static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));

    // A NumericUpDown holds a TextBox of its own; only the dialog's own text fields are wanted.
    static TextBox[] Texts(Control root) => All(root).OfType<TextBox>().Where(box => box.Parent is not UpDownBase).ToArray();
    /// <summary>
    /// First throws when nothing matches, which fails the test at the lookup.
    /// </summary>
    static T Find<T>(Control root, Func<T, bool> match) where T : Control => All(root).OfType<T>().First(match);
    static void Click(Control root, string text) => Find<Button>(root, button => button.Text == text).PerformClick();
    /// <summary>
    /// A wrong field name makes GetField return null, and the call then throws.
    /// </summary>
    internal static object? Field(object owner, string name) =>
        owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner);

    static readonly List<string> Temporary = [];
    /// <summary>
    /// Creates a uniquely named directory under the temp path and registers it for deletion when Ui
    /// finishes the current test.
    /// </summary>
    static string TempDirectory()
    {
        Temporary.Add(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"hed-dialog-{Guid.NewGuid():N}")).FullName);
        return Temporary.Last();
    }

    [Fact]
    public void SettingsSaveWritesTheDraftAndRefusesBlankSymbolsAndBadTimes() => Ui(boxes =>
    {
        // Controls are found by the values these settings put in them; the last assertion proves
        // the dialog edits a copy, since the passed settings keep the old symbol.
        var settings = new DesktopSettings { Symbol = "SYM", EntryStart = "01:00" };
        var dialog = Show(new SettingsWindow(settings));
        var symbol = Find<TextBox>(dialog, box => box.Text == "SYM");
        var start = Find<TextBox>(dialog, box => box.Text == "01:00");
        Find<NumericUpDown>(dialog, number => number.Value == settings.SyncSeconds).Value = 7;
        Find<ComboBox>(dialog, _ => true).SelectedIndex = 2;

        // A whitespace symbol is refused with one message box, then "9:30" with a second, while
        // "09:30" below is accepted; a refusal leaves DialogResult at None.
        symbol.Text = " ";
        Click(dialog, "保存设置");
        Pump(() => boxes.Count == 1);
        symbol.Text = "GOLD";
        start.Text = "9:30";
        Click(dialog, "保存设置");
        Pump(() => boxes.Count == 2);
        Assert.Equal(DialogResult.None, dialog.DialogResult);

        start.Text = "09:30";
        Click(dialog, "保存设置");
        Assert.Equal(DialogResult.OK, dialog.DialogResult);
        // Combo index 2 comes back as EntryMode 2 and the spinner's 7 as SyncSeconds 7m.
        Assert.Equal(("GOLD", "09:30", 7m, 2), (dialog.Draft.Symbol, dialog.Draft.EntryStart, dialog.Draft.SyncSeconds, dialog.Draft.EntryMode));
        Assert.Equal("SYM", settings.Symbol);
    });

    [Fact]
    public void SlotSaveRefusesABlankSymbolAndKeepsTheSlotEdits() => Ui(boxes =>
    {
        // The blank symbol comes from the settings; combo and check box edits made before the
        // refused save must survive into the draft of the accepted one.
        var dialog = Show(new SlotWindow(new DesktopSettings { Symbol = "" }));
        Find<ComboBox>(dialog, _ => true).SelectedIndex = 3;
        var profitExit = Find<CheckBox>(dialog, box => box.Text == "关闭");
        profitExit.Checked = true;
        Click(dialog, "保存");
        Pump(() => boxes.Count == 1);
        Assert.Equal(DialogResult.None, dialog.DialogResult);

        Texts(dialog)[0].Text = "XAUUSD";
        Click(dialog, "保存");
        Assert.Equal(DialogResult.OK, dialog.DialogResult);
        // Checking the box also switches its caption from "关闭" to "开启".
        Assert.Equal((3, true, "开启"), (dialog.Draft.Slot.EntrySide, dialog.Draft.Slot.ProfitExit, profitExit.Text));
    });

    [Fact]
    public void AddPlatformRefusesABadAddressAndSavesHostAndPort() => Ui(boxes =>
    {
        // The directory file does not exist yet, and a refused save must not create it.
        var path = Path.Combine(TempDirectory(), "broker-servers.json");
        var dialog = Show(new AddPlatformWindow(1, new BrokerDirectory(path), "本地模拟"));
        var (company, query, manual) = (Texts(dialog)[0], Texts(dialog)[1], Texts(dialog)[2]);
        Assert.Equal("", company.Text);
        (company.Text, query.Text, manual.Text) = ("Gamma", "Gamma-Live", "gamma.example");
        // An address with no port is refused.
        Click(dialog, "保存");
        Pump(() => boxes.Count == 1);
        Assert.Equal(DialogResult.None, dialog.DialogResult);
        Assert.False(File.Exists(path));

        // A leading space and a full-width comma are accepted: the saved list holds two trimmed
        // host:port entries in the order typed.
        manual.Text = " gamma.example:443 ，127.0.0.1:444";
        Click(dialog, "保存");
        Assert.Equal(DialogResult.OK, dialog.DialogResult);
        // A fresh BrokerDirectory re-reads the file, so this checks what was written; the query
        // text becomes the server name.
        var saved = Assert.Single(new BrokerDirectory(path).Servers);
        Assert.Equal((1, "Gamma", "Gamma-Live"), (saved.Platform, saved.Company, saved.Name));
        Assert.Equal(["gamma.example:443", "127.0.0.1:444"], saved.Endpoints);
    });

    [Fact]
    public void LoginRefusesAWrongPasswordThenConnects() => Ui(boxes =>
    {
        // The directory entry points at the second server's real port, so the login goes over a
        // live socket.
        using var host = BrokerConnectionTests.Start();
        var directory = new BrokerDirectory(Path.Combine(TempDirectory(), "broker-servers.json"));
        directory.Save(new BrokerServer(1, "Beta Capital", "Beta-Test", [$"127.0.0.1:{host.Servers[1].Port}"]));
        var account = new AccountSettings { Platform = 1, UserId = 51001, Broker = "Beta Capital", Server = "Beta-Test" };
        using var dialog = Show(new AccountLoginWindow(account, directory, "XAUUSD"));
        // The password box is found by its masking, the message label by the prefix of its initial
        // text.
        var password = Find<TextBox>(dialog, box => box.UseSystemPasswordChar);
        var message = Find<Label>(dialog, label => label.Text.StartsWith("密码仅用于"));

        password.Text = "wrong";
        Click(dialog, "登录");
        // A wrong password yields both a message box and the label text "登录失败", and the dialog
        // stays open.
        Pump(() => boxes.Count == 1 && message.Text == "登录失败");
        Assert.Equal(DialogResult.None, dialog.DialogResult);

        password.Text = "beta51";
        Click(dialog, "登录");
        Pump(() => dialog.DialogResult == DialogResult.OK);
        // The dialog hands over its open connection, which the test then owns and disposes.
        using var connection = dialog.Connection!;
        Assert.True(connection.Snapshot.Connected);
        Assert.Equal(("Beta-Test", false), (dialog.Draft.Server, dialog.Draft.SimulationOnly));
    });

    /// <summary>
    /// Writes a version 1 journal of the given pairs with enums as names, then opens a live session
    /// over it with a simulation session, default settings and two providers that return null.
    /// </summary>
    static LiveTradingSession Journal(string directory, params LivePairRecord[] pairs)
    {
        var path = Path.Combine(directory, "live-trades.json");
        File.WriteAllText(path, JsonSerializer.Serialize(new LiveJournal(1, [.. pairs]),
            new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } }));
        var settings = new DesktopSettings();
        return new(new SimulationSession(settings), () => settings, () => null, () => null, path);
    }

    /// <summary>
    /// Ticket 0 means no broker order row; otherwise the row carries closed minus one hour and
    /// closed as its times, prices 2400 and 2401, and the given profit.
    /// </summary>
    static LiveLeg Leg(bool host, LivePhase phase, long ticket = 0, DateTime? closed = null, double profit = 0) =>
        new(host, host ? "H" : "E", "XAUUSD", host ? 1 : 0, 7, 0.1, phase, ticket == 0 ? null
            : new BrokerOrderRow(0, 1, ticket, "XAUUSD", host ? 1 : 0, 0.1, closed?.AddHours(-1), 2400, closed, 2401, profit, 0, 0, 0, "USD", ""));

    /// <summary>
    /// Pads the id to 32 characters with zeros; the other fields are fixed values that the history
    /// row reads back.
    /// </summary>
    static LivePairRecord Pair(string id, LiveLeg host, LiveLeg hedge) => new(id.PadRight(32, '0'), "XAUUSD", 0,
        new DateTime(2026, 11, 9, 9, 0, 0), SpreadConfiguration.From(new DesktopSettings()), false, false, 0.1, host, hedge,
        12.5, true, 8, 2, "手动平仓");

    [Fact]
    public void PairHistoryListsSettledPairsByCloseDate() => Ui(_ =>
    {
        // Only pair a is settled, so pair b's open legs must never be listed; before the date
        // pickers move, the table is empty.
        var closed = new DateTime(2026, 11, 9, 10, 30, 0);
        using var session = Journal(TempDirectory(),
            Pair("a", Leg(true, LivePhase.Closed, 501, closed, 12.5), Leg(false, LivePhase.Closed, 601, closed.AddSeconds(2), -4)),
            Pair("b", Leg(true, LivePhase.Open, 502), Leg(false, LivePhase.Open, 602)));
        var dialog = Show(new PairHistoryWindow(session));
        var table = Find<DataGridView>(dialog, _ => true);
        Assert.Equal(0, table.Rows.Count);

        // With both pickers on the close date, the listed time is the hedge leg's close, two
        // seconds after the host's, and the tickets show as 501 and 601.
        foreach (var picker in All(dialog).OfType<DateTimePicker>()) picker.Value = closed.Date;
        Click(dialog, "⌕");
        var row = Assert.Single(table.Rows.Cast<DataGridViewRow>()).Cells.Cast<DataGridViewCell>().Select(cell => cell.Value).ToArray();
        Assert.Equal(["2026-11-09 10:30:02", "XAUUSD", "主卖/对冲买", "0.10", "501", "601", "12.50", "8.00", "2.00", "8.50", "手动平仓"], row);
        // Column 9's header repeats the 8.50 of the only row.
        Assert.Equal("获利: 8.50", table.Columns[9].HeaderText);

        // A window opened without a session shows an empty table.
        Assert.Equal(0, Find<DataGridView>(Show(new PairHistoryWindow(null)), _ => true).Rows.Count);
    });

    [Fact]
    public void PendingRequestsAreListedAndRecheckReportsTheMissingAccount() => Ui(_ =>
    {
        // The uncertain host leg carrying an error is the pending request, and its error text must
        // appear in the single list entry.
        using var session = Journal(TempDirectory(),
            Pair("c", Leg(true, LivePhase.Uncertain) with { Error = "lost reply" }, Leg(false, LivePhase.Open, 603)));
        var dialog = Show(new PendingTradeWindow(session));
        var list = Find<ListBox>(dialog, _ => true);
        Assert.Contains("lost reply", Assert.Single(list.Items.Cast<object>()).ToString());
        var acknowledge = Find<Button>(dialog, button => button.Text == "登记选中请求为未成交");
        // The acknowledge button is enabled once a row is selected and the check box ticked.
        list.SelectedIndex = 0;
        Find<CheckBox>(dialog, _ => true).Checked = true;
        Assert.True(acknowledge.Enabled);

        // With no connections the recheck reports "对应账户未连接" and leaves the pending count at 1.
        Click(dialog, "重新核对持仓与历史（不发单）");
        var message = Find<Label>(dialog, _ => true);
        Pump(() => message.Text == "对应账户未连接");
        Assert.Equal(1, session.PendingRecoveryCount);
    });

    [Fact]
    public void BrokerHistoryQueriesTheLoggedInAccountAndRefusesAnInvertedRange() => Ui(_ =>
    {
        using var host = BrokerConnectionTests.Start();
        var account = BrokerConnectionTests.Login(host.Servers[0], 41001);
        // Task.Run keeps the awaits off the UI thread's synchronization context, which GetResult
        // blocks while waiting; one deal is made and closed so history has a row.
        using var connection = Task.Run(async () =>
        {
            var value = await BrokerConnection.ConnectAsync(account, "alpha41", "XAUUSD", default);
            await value.CloseMarketAsync(await value.SendMarketAsync("XAUUSD", 0, 0.2, 9, ""));
            return value;
        }).GetAwaiter().GetResult();

        // Only the host connection is given, so the status box must report the hedge account as
        // not logged in.
        var dialog = Show(new BrokerHistoryWindow(connection, null!));
        var table = Find<DataGridView>(dialog, _ => true);
        var status = Find<TextBox>(dialog, box => box.ReadOnly);
        Pump(() => table.RowCount > 0 && status.Text.Contains("对冲账户: 未登录或连接不可用"));
        // Some row's column 5 must read "买" for the deal just made.
        Assert.Contains(Enumerable.Range(0, table.RowCount), row => (string)table.Rows[row].Cells[5].Value == "买");

        var pickers = All(dialog).OfType<DateTimePicker>().ToArray();
        // A start date after the end date is refused in the status box.
        pickers[0].Value = DateTime.Today.AddDays(1);
        Click(dialog, "搜索");
        Pump(() => status.Text == "开始日期不能晚于结束日期");
    });

    [Fact]
    public void ChartWheelZoomsAndTheBarScrolls() => Ui(_ =>
    {
        // The assertions read each shown candle's Ask.Open as its index in this 200-candle list.
        var candles = Enumerable.Range(0, 200).Select(minute => new SpreadCandle
        {
            Time = DateTime.Today.AddMinutes(minute), Ask = CandleValues.First(minute), Bid = CandleValues.First(-minute)
        }).ToList();
        var dialog = Show(new SpreadChartWindow(_ => candles));
        var chart = (Control)Field(dialog, "bid")!;
        SpreadCandle[] Shown() => (SpreadCandle[])Field(chart, "candles")!;
        // The bid chart starts at candle 120.
        Assert.Equal(120, Shown()[0].Ask.Open);

        // OnMouseWheel is protected, so it is invoked by reflection; one notch of 120 narrows the
        // view to 72 candles and keeps its start at 120.
        typeof(Control).GetMethod("OnMouseWheel", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(chart, [new MouseEventArgs(MouseButtons.None, 0, 50, 50, 120)]);
        Assert.Equal((72, 120), (Shown().Length, (int)Shown()[0].Ask.Open));

        // Moving the scroll bar to 10 moves the first shown candle to index 10.
        Find<HScrollBar>(dialog, _ => true).Value = 10;
        Assert.Equal(10, Shown()[0].Ask.Open);
    });

    [Fact]
    public void LicenceWindowRefusesEmptyFieldsWithTheServiceMessage() => Ui(_ =>
    {
        // The first wait lets the window finish starting; the second allows up to 60 s for the
        // check of the empty fields to end with the button enabled.
        var dialog = Show(new LicenseActivationWindow());
        var activate = Find<Button>(dialog, button => button.Text == "验证并绑定本机");
        Pump(() => activate.Enabled);
        Click(dialog, "验证并绑定本机");
        Pump(() => activate.Enabled, 60000);
        // The status label has no fixed text, so it is found by docking and height; a failed check
        // leaves it red and past the in-progress text.
        var status = Find<Label>(dialog, label => label.Dock == DockStyle.Bottom && label.Height == 52);
        Assert.Equal((DialogResult.None, Color.FromArgb(220, 38, 38)), (dialog.DialogResult, status.ForeColor));
        Assert.NotEqual("正在验证授权...", status.Text);
    });
}
