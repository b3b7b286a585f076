/*
 * Shows closed simulated hedge pairs whose host order closed within a chosen date range. In
 * summary mode each pair is one row; in platform-order mode each pair becomes two rows, one for
 * the host order and one for the hedge order. The constructor builds the date filters, picks the
 * column set for the mode and loads rows once, and the query button reloads them. LoadRows filters
 * the stored pair snapshot and, in summary mode, rewrites the lot and profit headers with totals
 * for the rows shown.
 */
namespace HedDesktop;

using RecoveredHed.Core;

internal sealed class HistoryWindow : HedDialog
{
    /// <summary>
    /// Copied to an array in the constructor, so every reload filters the pairs as they were when
    /// the window opened.
    /// </summary>
    private readonly IReadOnlyList<SimPair> pairs;
    private readonly bool platformOrders;
    private readonly DateTimePicker from = new(){Format=DateTimePickerFormat.Custom,CustomFormat="yyyy-MM-dd",Width=145,Value=DateTime.Today};
    private readonly DateTimePicker to = new(){Format=DateTimePickerFormat.Custom,CustomFormat="yyyy-MM-dd",Width=145,Value=DateTime.Today};
    private readonly DataGridView table=new(){Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,RowHeadersVisible=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.None,BackgroundColor=Color.FromArgb(230,232,234),BorderStyle=BorderStyle.None,EnableHeadersVisualStyles=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect};
    public HistoryWindow(IReadOnlyList<SimPair> pairs,bool platformOrders=false):base(platformOrders?"平台订单历史 · 本地模拟":"历史记录 · 本地模拟",1024,690,false,true)
    {
        this.pairs=pairs.ToArray();this.platformOrders=platformOrders;Content.Padding=Padding.Empty;
        FlowLayoutPanel filters=new(){Dock=DockStyle.Top,Height=38,Padding=new(2,4,0,0),WrapContents=false};
        filters.Controls.AddRange([new Label{Text="查询时间",AutoSize=true,Padding=new(0,4,0,0)},from,new Label{Text="～",AutoSize=true,Padding=new(0,4,0,0)},to]);
        Button query=new(){Text="⌕",Width=38,Height=28,FlatStyle=FlatStyle.Flat};query.Click+=(_,_)=>LoadRows();filters.Controls.Add(query);
        table.ColumnHeadersDefaultCellStyle.BackColor=BackColor;table.DefaultCellStyle.BackColor=Color.FromArgb(230,232,234);
        table.DefaultCellStyle.FormatProvider=System.Globalization.CultureInfo.InvariantCulture;table.RowTemplate.Height=30;
        // The summary set has eleven headings and the platform set ten; the values added in
        // LoadRows and AddOrder must follow the same order and count.
        foreach(string column in platformOrders?new[]{"交易时间","平台","订单号","交易币种","类型","交易数","开仓价","平仓价","获利","状态"}:new[]{"交易时间","交易币种","类型","交易数: 0.00","主订单号","对冲订单号","开仓点差","买入点位","卖出点位","获利: 0.00","说明"})table.Columns.Add(column,column);
        table.Columns[0].Width=145;Content.Controls.Add(table);Content.Controls.Add(filters);LoadRows();
    }
    private void LoadRows()
    {
        if(from.Value.Date>to.Value.Date)
        {
            MessageBox.Show(this,"开始日期不能晚于结束日期");return;
        }
        table.Rows.Clear();
        // Only the host's close date is tested, inclusive at both ends. A pair whose host ClosedAt
        // is null drops out because the lifted comparisons are false. For example, with both
        // pickers on today only pairs whose host closed today remain.
        var rows=pairs.Where(pair=>pair.Closed&&pair.Host.ClosedAt?.Date>=from.Value.Date&&pair.Host.ClosedAt?.Date<=to.Value.Date).ToArray();
        foreach(var pair in rows)
        {
            // Each pair gives two rows, host first and then hedge, both using the same filter
            // result.
            if(platformOrders){AddOrder(pair.Host);AddOrder(pair.Hedge);}
            else
            {
                double profit=SimulationSession.Profit(pair.Host)+SimulationSession.Profit(pair.Hedge);
                // The two point columns are filled with a dash and the note column with fixed
                // text, because SimPair supplies no values for them here.
                table.Rows.Add(pair.Host.ClosedAt?.ToString("yyyy-MM-dd HH:mm:ss"),pair.Symbol,pair.Host.Direction==0?"主买/对冲卖":"主卖/对冲买",pair.Host.Lots.ToString("F2"),pair.Host.Ticket,pair.Hedge.Ticket,pair.Difference.ToString("F2"),"—","—",profit.ToString("F2"),"本地模拟");
            }
        }
        // Headers 3 and 9 are renamed only in summary mode, since the platform column set differs.
        // For example, filtered pairs of 0.10 and 0.20 host lots give the header "交易数: 0.30".
        if(!platformOrders)table.Columns[3].HeaderText=$"交易数: {rows.Sum(pair=>pair.Host.Lots):F2}";
        if(!platformOrders)table.Columns[9].HeaderText=$"获利: {rows.Sum(pair=>SimulationSession.Profit(pair.Host)+SimulationSession.Profit(pair.Hedge)):F2}";
    }
    private void AddOrder(SimOrder order)
    {
        // Close price is null-propagated, so an order without one leaves that cell empty; the
        // status cell is constant text.
        table.Rows.Add(order.ClosedAt?.ToString("yyyy-MM-dd HH:mm:ss"),order.Platform.ToString().ToUpperInvariant(),order.Ticket,order.Symbol,order.Direction==0?"买":"卖",order.Lots.ToString("F2"),order.OpenPrice.ToString("F4"),order.ClosePrice?.ToString("F4"),SimulationSession.Profit(order).ToString("F2"),"已平仓");
    }
}
