/*
 * Shows a read-only order history from a main and a hedge broker connection for a chosen date
 * range, with a choice of both sides or one. A query runs when the window is first shown and on
 * each search click, and the filter controls are disabled until it finishes. Each side is queried
 * at the same time and returns a Part that holds either a result or an error, so one failed side
 * does not hide the other. Successful results are merged into one list, newest record first, and a
 * virtual-mode grid draws from it. Per-side counts and per-account totals go to the status box.
 */
using System.Globalization;

namespace HedDesktop;

sealed class BrokerHistoryWindow : HedDialog
{
    /// <summary>
    /// Cancelled when the window closes, and its token is passed to every history request so that
    /// in-flight queries stop.
    /// </summary>
    readonly CancellationTokenSource lifetime = new();
    readonly DateTimePicker from =
        new() { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Width = 130, Value = DateTime.Today };
    readonly DateTimePicker to =
        new() { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Width = 130, Value = DateTime.Today };
    readonly ComboBox side = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 100 };
    readonly Button search = new() { Text = "搜索", Width = 60, Height = 28 };
    readonly TextBox status = new()
    {
        Dock = DockStyle.Bottom, Height = 88, Multiline = true, ReadOnly = true,
        ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None,
        BackColor = Color.FromArgb(230, 232, 234), ForeColor = Color.DimGray
    };
    /// <summary>
    /// In virtual mode the grid stores no cell values; every cell is read from rows through
    /// CellValueNeeded, so RowCount must match rows.Count.
    /// </summary>
    readonly DataGridView table = new()
    {
        Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
        RowHeadersVisible = false, VirtualMode = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
        BackgroundColor = Color.FromArgb(230, 232, 234), EnableHeadersVisualStyles = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false
    };
    readonly BrokerConnection host;
    readonly BrokerConnection hedge;
    /// <summary>
    /// Replaced as a whole after each query; the list order is the display order.
    /// </summary>
    List<(string Side, BrokerOrderRow Row)> rows = [];

    public BrokerHistoryWindow(BrokerConnection host, BrokerConnection hedge)
        : base("平台订单历史 · 真实账户（只读）", 1100, 690, false, true)
    {
        this.host = host;
        this.hedge = hedge;
        Content.Padding = Padding.Empty;
        FlowLayoutPanel filters = new()
        {
            Dock = DockStyle.Top, Height = 38,
            Padding = new(4, 4, 0, 0), WrapContents = false
        };
        // The item order is relied on by QueryAsync: index 0 queries both sides, 1 only the main
        // account, and 2 only the hedge account.
        side.Items.AddRange(["两端", "主账户", "对冲账户"]);
        side.SelectedIndex = 0;
        filters.Controls.AddRange([
            new Label { Text = "查询日期", AutoSize = true, Padding = new(0, 5, 0, 0) }, from,
            new Label { Text = "～", AutoSize = true, Padding = new(0, 5, 0, 0) }, to,
            side, search
        ]);
        string[] names = ["账户端", "账户号", "平台", "订单号", "交易币种", "类型", "手数", "开仓时间",
            "开仓价", "平仓时间", "平仓价", "利润", "利息", "佣金", "费用", "分项合计", "结算币种", "平台状态"];
        for (int i = 0; i < names.Length; i++)
        {
            // The column index returned here must match the switch in CellValueNeeded, so adding
            // or reordering names means changing that switch too.
            int column = table.Columns.Add(names[i], names[i]);
            table.Columns[column].SortMode = DataGridViewColumnSortMode.NotSortable;
        }
        // Columns 7 and 9 hold full timestamps and are widened to fit them.
        table.Columns[7].Width = table.Columns[9].Width = 155;
        table.RowTemplate.Height = 28;
        table.ColumnHeadersDefaultCellStyle.BackColor = BackColor;
        table.DefaultCellStyle.BackColor = Color.FromArgb(230, 232, 234);
        table.CellValueNeeded += (_, e) =>
        {
            // Guards against a grid request for a row that the current list does not have.
            if (e.RowIndex >= rows.Count) return;
            var item = rows[e.RowIndex];
            var row = item.Row;
            e.Value = e.ColumnIndex switch
            {
                0 => item.Side,
                1 => row.UserId.ToString("0"),
                2 => row.Platform == 0 ? "MT4" : "MT5",
                3 => row.Ticket,
                4 => row.Symbol,
                5 => row.TypeText,
                6 => Number(row.Lots),
                7 => row.OpenTime?.ToString("yyyy-MM-dd HH:mm:ss") ?? "—",
                8 => Number(row.OpenPrice),
                9 => row.CloseTime?.ToString("yyyy-MM-dd HH:mm:ss") ?? "—",
                10 => Number(row.ClosePrice),
                11 => Number(row.Profit),
                12 => Number(row.Swap),
                13 => Number(row.Commission),
                14 => Number(row.Fee),
                15 => Number(row.ComponentTotal),
                16 => row.Currency,
                17 => row.State,
                _ => ""
            };
        };
        search.Click += async (_, _) => await QueryAsync();
        Content.Controls.AddRange([table, status, filters]);
        Shown += async (_, _) => await QueryAsync();
        FormClosed += (_, _) => lifetime.Cancel();
    }

    /// <summary>
    /// Uses the invariant culture and up to eight decimals with trailing zeros dropped, so
    /// 2400.12345 shows as "2400.12345" and 1.0 as "1".
    /// </summary>
    static string Number(double value)
        => value.ToString("0.########", CultureInfo.InvariantCulture);

    async Task QueryAsync()
    {
        // Used only to validate the range, and the returned bounds are discarded; a reversed or
        // overflowing range throws InvalidDataException, and its message is shown without running
        // a query.
        try { BrokerHistoryFilter.Range(from.Value, to.Value); }
        catch (InvalidDataException error)
        {
            status.Text = error.Message;
            return;
        }
        // Stops a second query from starting while this one is running and replacing rows under
        // it.
        search.Enabled = side.Enabled = from.Enabled = to.Enabled = false;
        // The row count is cleared before the list so that the grid never asks for an index in an
        // emptied list.
        table.RowCount = 0;
        rows.Clear();
        status.Text = "正在从平台查询历史订单…";
        try
        {
            List<Task<Part>> tasks = [];
            // Both side queries start before either is awaited, so they run at the same time.
            if (side.SelectedIndex is 0 or 1)
                tasks.Add(QueryPartAsync("主账户", host));
            if (side.SelectedIndex is 0 or 2)
                tasks.Add(QueryPartAsync("对冲账户", hedge));
            // QueryPartAsync turns its own failures into Parts, so WhenAll here yields one Part
            // per requested side.
            var parts = await Task.WhenAll(tasks);
            // The window may close during the await, and then its controls must not be touched.
            if (IsDisposed || lifetime.IsCancellationRequested) return;
            // Failed sides are skipped, and each order is paired with its side label before all
            // orders are sorted by RecordTime, newest first.
            rows = parts.Where(part => part.Result is not null)
                .SelectMany(part => part.Result!.Orders.Select(order => (part.Side, order)))
                .OrderByDescending(value => value.order.RecordTime).ToList();
            table.RowCount = rows.Count;
            table.Invalidate();
            var lines = new List<string>();
            foreach (var part in parts)
            {
                var result = part.Result;
                if (result is null) { lines.Add($"{part.Side}: {part.Error}"); continue; }
                lines.Add($"{part.Side}: {result.Orders.Count} 条"
                    + (result.Partial ? "（服务器仅返回部分记录，结果不完整）" : "")
                    + (result.MissingTimeCount > 0 ? $"，{result.MissingTimeCount} 条无日期未纳入列表" : ""));
                // Totals are grouped by user and currency so that amounts in different currencies
                // are never added together.
                foreach (var account in result.Orders.GroupBy(order => (order.UserId, order.Currency)))
                    lines.Add($"账户 {account.Key.UserId:0} 分项合计 {account.Sum(order => order.ComponentTotal):F2} {account.Key.Currency}");
            }
            status.Text = string.Join("；", lines)
                + "\n金额为账户原始单位，未作元／分或汇率换算；日期按返回的平仓时间筛选，缺失时按开仓时间，未作时区换算。"
                + "平台原始订单未推断双端配对关系；挂单撤销历史尚未接入。";
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Runs on success, on early return and on cancellation, but does not touch controls
            // once the window is disposed.
            if (!IsDisposed) search.Enabled = side.Enabled = from.Enabled = to.Enabled = true;
        }
    }

    /// <summary>
    /// A null connection also fails this check, because the conditional access yields null, which
    /// is not true. Only the date parts of the pickers are sent, and every exception is caught and
    /// returned as an error Part.
    /// </summary>
    async Task<Part> QueryPartAsync(string name, BrokerConnection connection)
    {
        if (connection?.Snapshot.Connected != true)
            return new(name, null, "未登录或连接不可用");
        try
        {
            return new(name, await connection.HistoryAsync(from.Value.Date, to.Value.Date, lifetime.Token), "");
        }
        catch (OperationCanceledException) { return new(name, null, "查询已取消或超时"); }
        catch (Exception error) { return new(name, null, error.Message); }
    }

    /// <summary>
    /// A null Result marks a failed side, with Error holding the message; on success Error is
    /// empty.
    /// </summary>
    sealed record Part(string Side, BrokerHistoryResult? Result, string Error);
}
