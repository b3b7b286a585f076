/*
 * Shows the settled pairs of the real-account session in a read-only grid, filtered by closing
 * date. The constructor reads the pairs once from the session, builds the date filter bar and the
 * grid, and calls LoadRows for today. Afterwards only the query button reloads, always from that
 * same list. LoadRows keeps a pair when the latest close among its closed legs falls on a day
 * between the two pickers, both inclusive. It writes one formatted row per pair and puts the
 * volume and profit totals of the shown rows into two column headers.
 */
namespace HedDesktop;

/// <summary>
/// The settled real pairs, filtered by the date their last leg closed. Profit is what the brokers
/// reported on the closed legs.
/// </summary>
internal sealed class PairHistoryWindow : HedDialog
{
    /// <summary>
    /// Read once in the constructor; pairs closed while the window is open appear only in a new
    /// window.
    /// </summary>
    private readonly IReadOnlyList<LivePairRecord> pairs;
    /// <summary>
    /// Both pickers start at today, so the first list shows only pairs settled today.
    /// </summary>
    private readonly DateTimePicker from = new(){Format=DateTimePickerFormat.Custom,CustomFormat="yyyy-MM-dd",Width=145,Value=DateTime.Today};
    private readonly DateTimePicker to = new(){Format=DateTimePickerFormat.Custom,CustomFormat="yyyy-MM-dd",Width=145,Value=DateTime.Today};
    private readonly DataGridView table=new(){Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,RowHeadersVisible=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.None,BackgroundColor=Color.FromArgb(230,232,234),BorderStyle=BorderStyle.None,EnableHeadersVisualStyles=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect};
    public PairHistoryWindow(LiveTradingSession? session):base("历史记录 · 真实账户",1024,690,false,true)
    {
        // A null session (the trading records could not be opened) shows an empty list.
        pairs=session?.HistorySnapshot()??[];Content.Padding=Padding.Empty;
        FlowLayoutPanel filters=new(){Dock=DockStyle.Top,Height=38,Padding=new(2,4,0,0),WrapContents=false};
        filters.Controls.AddRange([new Label{Text="查询时间",AutoSize=true,Padding=new(0,4,0,0)},from,new Label{Text="～",AutoSize=true,Padding=new(0,4,0,0)},to]);
        Button query=new(){Text="⌕",Width=38,Height=28,FlatStyle=FlatStyle.Flat};query.Click+=(_,_)=>LoadRows();filters.Controls.Add(query);
        table.ColumnHeadersDefaultCellStyle.BackColor=BackColor;table.DefaultCellStyle.BackColor=Color.FromArgb(230,232,234);
        table.DefaultCellStyle.FormatProvider=System.Globalization.CultureInfo.InvariantCulture;table.RowTemplate.Height=30;
        foreach(string column in new[]{"交易时间","交易币种","类型","交易数: 0.00","主订单号","对冲订单号","开仓点差","买入点位","卖出点位","获利: 0.00","说明"})table.Columns.Add(column,column);
        // The grid is added before the filter bar because Windows Forms docks controls in reverse
        // order of addition: the Top bar takes its strip first and the Fill grid gets the rest
        // instead of lying under it.
        table.Columns[0].Width=145;Content.Controls.Add(table);Content.Controls.Add(filters);LoadRows();
    }
    private void LoadRows()
    {
        // Only the dates are compared; on a reversed range the message is shown and the rows from
        // the last query stay.
        if(from.Value.Date>to.Value.Date)
        {
            MessageBox.Show(this,"开始日期不能晚于结束日期");return;
        }
        table.Rows.Clear();
        // A pair whose ClosedAt is null fails both lifted comparisons and is left out; with both
        // pickers on one day, closes at any hour of that day match.
        var rows=pairs.Where(pair=>ClosedAt(pair)?.Date>=from.Value.Date&&ClosedAt(pair)?.Date<=to.Value.Date).ToArray();
        // Missing orders or points show a dash; Direction 0 is labelled host buy with hedge sell,
        // and any other value the reverse.
        foreach(var pair in rows)
            table.Rows.Add(ClosedAt(pair)?.ToString("yyyy-MM-dd HH:mm:ss"),pair.Symbol,pair.Host.Direction==0?"主买/对冲卖":"主卖/对冲买",pair.Volume.ToString("F2"),pair.Host.Order?.Ticket.ToString()??"—",pair.Hedge.Order?.Ticket.ToString()??"—",pair.Difference.ToString("F2"),pair.EntryPoint?.ToString("F2")??"—",pair.ExitPoint?.ToString("F2")??"—",Profit(pair).ToString("F2"),pair.CloseNote??"");
        // Totals cover only the filtered rows: pairs of 0.10 and 0.20 lots give the header 交易数:
        // 0.30.
        table.Columns[3].HeaderText=$"交易数: {rows.Sum(pair=>pair.Volume):F2}";
        table.Columns[9].HeaderText=$"获利: {rows.Sum(Profit):F2}";
    }
    /// <summary>
    /// A leg counts only when it is Closed and has an order, so a pair with one such leg is dated
    /// and priced by that leg alone. With no such leg, Max over nullable DateTime gives null and
    /// Sum gives 0.
    /// </summary>
    private static IEnumerable<LiveLeg> ClosedLegs(LivePairRecord pair)=>new[]{pair.Host,pair.Hedge}.Where(leg=>leg.Phase==LivePhase.Closed&&leg.Order is not null);
    // A pair is settled when its last closed leg closed.
    private static DateTime? ClosedAt(LivePairRecord pair)=>ClosedLegs(pair).Max(leg=>leg.Order!.CloseTime);
    private static double Profit(LivePairRecord pair)=>ClosedLegs(pair).Sum(leg=>leg.Order!.Profit);
}
