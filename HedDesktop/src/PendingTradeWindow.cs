/*
 * Shows the session's pending trades in a dialog and lets the user either reconcile positions and
 * history or mark one selected request as not filled. Acknowledging needs both a ticked
 * confirmation box and a selected row, and both actions go through Run, which locks the buttons
 * while it awaits.
 */
using System.Windows.Forms;

namespace HedDesktop;

internal sealed class PendingTradeWindow : HedDialog
{
    public PendingTradeWindow(LiveTradingSession session)
        : base("真实交易回报核对", 760, 430, false, false)
    {
        // Closing is cancelled for as long as the session reports IsBusy.
        FormClosing += (_, e) => e.Cancel = session.IsBusy;
        var rows = new ListBox { Dock = DockStyle.Fill, HorizontalScrollbar = true };
        var message = new Label { Dock = DockStyle.Top, Height = 70,
            Text = "未决请求不会自动重发。先核对券商持仓和历史；单腿持仓可在主界面平仓。" };
        var confirmed = new CheckBox { Dock = DockStyle.Top, Height = 40,
            Text = "我已在券商终端确认选中请求未成交，当前和历史均无此订单" };
        var acknowledge = new Button { Dock = DockStyle.Top, Height = 36,
            Text = "登记选中请求为未成交", Enabled = false };
        var reconcile = new Button { Dock = DockStyle.Top, Height = 36,
            Text = "重新核对持仓与历史（不发单）" };

        void Refresh()
        {
            rows.Items.Clear();
            // Each rebuild of the list clears the confirmation, so acknowledging always needs a
            // fresh tick.
            confirmed.Checked = false;
            foreach (var pending in session.PendingTrades)
                rows.Items.Add(new Item(pending));
            message.Text = $"待处理配对 {session.PendingRecoveryCount}。未决请求不会自动重发。\n单腿持仓可在主界面平仓；确认未成交操作需先检查券商终端。";
        }
        async Task Run(Func<Task> operation)
        {
            // Disabling both buttons blocks overlapping calls. On failure the list stays as it was
            // and the exception text replaces the message.
            reconcile.Enabled = acknowledge.Enabled = false;
            try
            {
                await operation();
                Refresh();
            }
            catch (Exception exception)
            {
                message.Text = exception.Message;
            }
            finally
            {
                reconcile.Enabled = true;
                // After a success, Refresh has unticked the box, so acknowledge stays disabled.
                acknowledge.Enabled = confirmed.Checked && rows.SelectedItem is Item;
            }
        }
        confirmed.CheckedChanged += (_, _) =>
            acknowledge.Enabled = confirmed.Checked && rows.SelectedItem is Item;
        // Unticking fires CheckedChanged, which disables acknowledge, so a confirmation never
        // carries over to another row.
        rows.SelectedIndexChanged += (_, _) => confirmed.Checked = false;
        reconcile.Click += async (_, _) => await Run(async () => await session.ReconcileAsync());
        acknowledge.Click += async (_, _) =>
        {
            if (confirmed.Checked && rows.SelectedItem is Item item)
                await Run(() => session.AcknowledgeNoFillAsync(item.Pending));
        };
        Content.Controls.AddRange([rows, message, confirmed, acknowledge, reconcile]);
        Refresh();
    }

    private sealed record Item(PendingTrade Pending)
    {
        /// <summary>
        /// Shows the first eight characters of the pair id and which side the request is on.
        /// </summary>
        public override string ToString() =>
            $"{Pending.PairId[..8]} · {(Pending.Host ? "主端" : "对冲端")} · {Pending.Symbol} · {Pending.Phase} · {Pending.Error}";
    }
}
