/*
 * Shows one day of one-minute spread candles as two stacked candlestick charts, Ask on top and Bid
 * below, with one zoom level and one horizontal scroll bar shared by both. The window holds the
 * candle list it gets from the injected load delegate. Reload refetches that list, resizes the
 * scroll range and keeps the view pinned to the newest candles if it was already there.
 * UpdatePanels then cuts out the visible slice and hands the same array to both panels. Date
 * changes, the refresh button, zooming and a 3-second timer (today only) all go through Reload.
 */
using System.Globalization;
using LiteDB;

namespace HedDesktop;

internal sealed class SpreadChartWindow : HedDialog
{
    /// <summary>
    /// Picks the day passed to load; changing it triggers a reload.
    /// </summary>
    private readonly DateTimePicker date = new() { Format = DateTimePickerFormat.Short, Width = 130 };
    private readonly CandlePanel ask = new("對沖盤口 (Ask/Sell)", false);
    private readonly CandlePanel bid = new("主貨盤口 (Bid/Buy)", true);
    private readonly HScrollBar scroll = new() { Dock = DockStyle.Bottom, Height = 18, Minimum = 0 };
    private readonly Label description = Label(EvtetorApplication.ProductName, 0, 0);
    /// <summary>
    /// Called on every Reload with the chosen day at midnight. IOException and LiteException thrown
    /// from it are caught and shown in the status label.
    /// </summary>
    private readonly Func<DateTime, List<SpreadCandle>> load;
    private readonly System.Windows.Forms.Timer refreshTimer = new() { Interval = 3000 };
    private List<SpreadCandle> candles = [];
    /// <summary>
    /// How many candles fit across a chart; zoom keeps it between 8 and 240.
    /// </summary>
    private int visibleCount = 80;
    public SpreadChartWindow(Func<DateTime, List<SpreadCandle>> load) : base(EvtetorApplication.ProductName)
    {
        this.load = load;
        Size = new Size(1000, 860);
        var body = FormBody();
        var top = new Panel { Height = 90, Dock = DockStyle.Top, BackColor = Color.White, Tag = "body", Padding = new Padding(4) };
        var titles = new TableLayoutPanel { ColumnCount = 4, Dock = DockStyle.Top, Height = 28 };
        // Entries whose second value is 1 span two table columns.
        foreach (var (text, column) in new[] { ("開始日期", 0), ("結束日期", 0), ("展示本地所有記錄", 1), ("刷新", 1) })
        { var label = new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.FromArgb(0, 96, 168) }; if (column == 1) titles.SetColumnSpan(label, 2); titles.Controls.Add(label); }
        var dates = new TableLayoutPanel { ColumnCount = 4, Dock = DockStyle.Top, Height = 30 };
        var end = new DateTimePicker { Enabled = false, Value = DateTime.Today, Format = DateTimePickerFormat.Short, Dock = DockStyle.Fill };
        // The blank first cell shifts the pickers and the button one column to the right.
        dates.Controls.Add(new Label { Text = "", Dock = DockStyle.Fill }); dates.Controls.Add(date); dates.Controls.Add(end);
        var refresh = Button("刷新", 60, 24); refresh.Dock = DockStyle.Right; dates.Controls.Add(refresh);
        top.Controls.Add(new Label { Text = EvtetorApplication.ProductName, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = EvtetorApplication.Ink });
        top.Controls.Add(dates); top.Controls.Add(titles);
        refresh.Click += Refresh;
        // A focused chart zooms by its own Zoom; the wheel it also passes to the window is skipped.
        MouseWheel += (_, e) => { if (ActiveControl is not CandlePanel) Zoom(e.Delta); };
        ask.Zoom += Zoom; bid.Zoom += Zoom;
        // Scrolling only re-slices the current list; it does not reload.
        scroll.ValueChanged += (_, _) => UpdatePanels();
        date.ValueChanged += Refresh;
        // Past days are not polled, because only today's data can still grow.
        refreshTimer.Tick += (_, _) => { if (date.Value.Date == DateTime.Today) Reload(); };
        // The timer is not in the Controls collection, so it is disposed here explicitly.
        FormClosed += (_, _) => refreshTimer.Dispose();
        // The first load runs before the controls are added; Reload only sets values on them, so
        // this order works.
        Reload();
        refreshTimer.Start();
        // The two charts share the height left between the header and the scroll bar.
        var charts = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, RowStyles = { new(SizeType.Percent, 50), new(SizeType.Percent, 50) } };
        ask.Dock = bid.Dock = DockStyle.Fill; description.Dock = DockStyle.Bottom; charts.Controls.Add(ask); charts.Controls.Add(bid);
        // WinForms docks later-added controls first, so the header, scroll bar and description
        // claim their edges and the earlier-added Fill chart table takes what is left.
        body.Controls.Add(charts); body.Controls.Add(description); body.Controls.Add(scroll); body.Controls.Add(top);
    }

    private void Reload()
    {
        try
        {
            // This is measured against the old list before it is replaced. If the view was showing
            // the newest candles, it stays on them as new minutes arrive. Example: 100 candles and
            // 80 visible gives latest 20; if Value was 20 and 105 candles load, Value becomes 25.
            bool atLatest = scroll.Value >= Math.Max(0, candles.Count - visibleCount);
            candles = load(date.Value.Date);
            // Maximum is count−1 and LargeChange is the visible count, so the highest value a user
            // can scroll to is count−visible, which matches latest. Example: 105 candles, 80
            // visible: Maximum 104, LargeChange 80, reachable up to 25. With 30 candles,
            // LargeChange 30 and Maximum 29 leave only 0.
            scroll.LargeChange = Math.Max(1, Math.Min(visibleCount, Math.Max(1, candles.Count)));
            scroll.Maximum = Math.Max(0, candles.Count - 1);
            int latest = Math.Max(0, candles.Count - visibleCount);
            // When not pinned, the position is kept but clamped, in case the list shrank or the
            // zoom widened.
            scroll.Value = atLatest ? latest : Math.Min(scroll.Value, latest);
            description.Text = $"1分钟 · {candles.Count} 根 · 滚轮缩放，底部滚动浏览";
            UpdatePanels();
        }
        catch (Exception error) when (error is IOException or LiteException)
        {
            description.Text = "历史读取失败 · " + error.Message;
        }
    }

    private void Refresh(object? _, EventArgs __) => Reload();
    private void Zoom(int direction)
    {
        // A positive wheel delta zooms in by 8 candles, otherwise out by 8. Example: 80 with delta
        // 120 becomes 72. Reload then refits the scroll range to the new width.
        visibleCount = Math.Clamp(visibleCount + (direction > 0 ? -8 : 8), 8, 240);
        Reload();
    }
    private void UpdatePanels()
    {
        // Skip past the end just yields an empty array, which the panels draw as "no records".
        var visible = candles.Skip(scroll.Value).Take(visibleCount).ToArray();
        ask.ShowCandles(visible); bid.ShowCandles(visible);
    }

    /// <summary>
    /// Draws either the Bid or the Ask OHLC values of the candles it is given. It tracks the
    /// hovered candle for a crosshair and tooltip, and forwards wheel deltas to the window through
    /// Zoom.
    /// </summary>
    private sealed class CandlePanel : Control
    {
        private readonly string title;
        private readonly bool useBid;
        public event Action<int>? Zoom;
        private SpreadCandle[] candles = [];
        /// <summary>
        /// Index into candles under the mouse, or -1 when there is none.
        /// </summary>
        private int hovered = -1;
        private Point cursor;
        public CandlePanel(string title, bool useBid)
        {
            this.title = title; this.useBid = useBid;
            DoubleBuffered = true; BackColor = Color.FromArgb(17, 17, 17); ForeColor = Color.White; Margin = new Padding(0, 0, 0, 3); Font = new Font("Microsoft YaHei UI", 8);
            MouseMove += (_, e) =>
            {
                cursor = e.Location;
                var plot = PlotBounds();
                // Maps the x offset linearly onto candle slots with integer division. Example:
                // plot width 900, 80 candles, offset 450 gives (450·80)/900 = 40.
                hovered = plot.Contains(e.Location) && candles.Length > 0
                    ? Math.Clamp((e.X - plot.Left) * candles.Length / Math.Max(1, plot.Width), 0, candles.Length - 1)
                    : -1;
                Invalidate();
            };
            MouseLeave += (_, _) => { hovered = -1; Invalidate(); };
            MouseWheel += (_, e) => Zoom?.Invoke(e.Delta);
            // Taking focus lets this panel's own wheel handler receive the events.
            MouseEnter += (_, _) => Focus();
        }
        public void ShowCandles(SpreadCandle[] values)
        {
            candles = values;
            // The old hover index refers to the previous array, so it is cleared.
            hovered = -1;
            Invalidate();
        }
        /// <summary>
        /// The left inset leaves room for value labels, the top inset for the title and the bottom
        /// for time labels. The minimum of 1 keeps later divisions by width or height nonzero.
        /// </summary>
        private Rectangle PlotBounds() => new(55, 28, Math.Max(1, Width - 78), Math.Max(1, Height - 55));
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            var plot = PlotBounds();
            TextRenderer.DrawText(g, title, Font, new Point(7, 5), Color.Gainsboro);
            if (candles.Length == 0)
            {
                TextRenderer.DrawText(g, "该日期没有记录 · 收到报价后开始记录点差", Font, plot, Color.Gray, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                return;
            }
            var values = candles.Select(candle => useBid ? candle.Bid : candle.Ask).ToArray();
            double low = values.Min(value => value.Low), high = values.Max(value => value.High);
            // Pads the range by 12%, at least 1, so a flat series still spans a nonzero height.
            // Example: low 10, high 20 gives margin 1.2 and an axis of 8.8 to 21.2.
            double margin = Math.Max(1, (high - low) * 0.12);
            low -= margin; high += margin;
            // Linear map with low at the plot bottom and high at the top.
            float Y(double value) => plot.Bottom - (float)((value - low) / (high - low) * plot.Height);
            using (var grid = new Pen(Color.FromArgb(100, 100, 100)))
                for (int index = 0; index <= 4; index++)
                {
                    double value = low + (high - low) * index / 4;
                    float y = Y(value);
                    g.DrawLine(grid, plot.Left, y, plot.Right, y);
                    TextRenderer.DrawText(g, value.ToString("F2", CultureInfo.InvariantCulture), Font, new Rectangle(0, (int)y - 8, 52, 18), Color.White, TextFormatFlags.Right | TextFormatFlags.NoPadding);
                }
            // Each candle gets an equal slot; its body is 68% of the slot, kept between 1 and 12
            // pixels.
            float slot = (float)plot.Width / candles.Length;
            float bodyWidth = Math.Max(1, Math.Min(12, slot * 0.68f));
            for (int index = 0; index < candles.Length; index++)
            {
                var candle = values[index];
                float x = plot.Left + slot * (index + 0.5f);
                bool up = candle.Close >= candle.Open;
                using var pen = new Pen(up ? Color.DarkGreen : Color.DarkRed); using var brush = new SolidBrush(up ? Color.FromArgb(117, 235, 125) : Color.FromArgb(202, 91, 91));
                g.DrawLine(pen, x, Y(candle.High), x, Y(candle.Low));
                float top = Math.Min(Y(candle.Open), Y(candle.Close)), height = Math.Max(1, Math.Abs(Y(candle.Close) - Y(candle.Open)));
                g.FillRectangle(brush, x - bodyWidth / 2, top, bodyWidth, height);
                // Labels about every fourteenth of the series. Example: 80 candles gives a step of
                // 5, so 16 labels; under 28 candles every candle is labelled.
                if (index % Math.Max(1, candles.Length / 14) == 0)
                    TextRenderer.DrawText(g, candles[index].Time.ToString("HH:mm"), Font, new Rectangle((int)x - 21, plot.Bottom + 3, 44, 20), Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
            }
            if (hovered >= 0 && hovered < candles.Length)
            {
                var candle = values[hovered];
                float x = plot.Left + slot * (hovered + 0.5f);
                using var selected = new Pen(Color.FromArgb(74, 106, 166));
                g.DrawLine(selected, x, plot.Top, x, plot.Bottom);
                g.DrawLine(selected, plot.Left, cursor.Y, plot.Right, cursor.Y);
                // The tooltip sits up and to the left of the cursor, clamped to stay inside the
                // plot.
                var box = new Rectangle(Math.Clamp(cursor.X - 190, plot.Left, Math.Max(plot.Left, plot.Right - 185)), Math.Clamp(cursor.Y - 115, plot.Top, Math.Max(plot.Top, plot.Bottom - 112)), 185, 112);
                using var boxBrush = new SolidBrush(Color.FromArgb(38, 38, 38));
                g.FillRectangle(boxBrush, box); g.DrawRectangle(Pens.DimGray, box);
                TextRenderer.DrawText(g, $"时间: {candles[hovered].Time:yyyy-MM-dd HH:mm}\n开盘: {candle.Open:F2}\n最高: {candle.High:F2}\n最低: {candle.Low:F2}\n收盘: {candle.Close:F2}", Font, Rectangle.Inflate(box, -5, -5), Color.White, TextFormatFlags.NoPadding);
            }
        }
    }
}
