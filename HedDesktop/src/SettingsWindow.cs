/*
 * Builds a modal settings dialog whose inputs are bound by property name to a copied
 * DesktopSettings exposed as Draft. A two-column table holds the basic fields on the left and the
 * toggles and time windows on the right. A bottom row holds the save button and the loop toggle.
 * Saving checks that the three symbol names are present and that all four times parse as HH:mm.
 * Only then does it set DialogResult to OK, so the caller can read Draft.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace HedDesktop;

internal sealed class SettingsWindow : HedDialog
{
    /// <summary>
    /// Every input writes into this object rather than into the settings passed to the constructor.
    /// </summary>
    public DesktopSettings Draft { get; }

    public SettingsWindow(DesktopSettings settings) : base("修改配置", 520, 708, true, false)
    {
        // Copy must carry every edited property across. The DesktopSettings check confirms this
        // for EvaluationSpeed.
        Draft = settings.Copy();
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2
        };
        // The left column of fields is a fixed 236 px and the advanced column takes the rest.
        layout.ColumnStyles.Add(new(SizeType.Absolute, 236));
        layout.ColumnStyles.Add(new(SizeType.Percent, 100));
        layout.RowStyles.Add(new(SizeType.Percent, 100));
        // The fixed 35 px bottom row holds the save button and the loop-order toggle.
        layout.RowStyles.Add(new(SizeType.Absolute, 35));

        // The left fields use rows 0 through 20, which is 21 rows and matches the middle argument.
        var left = Rows(76, 21, 29);
        Field(left, 0, "币名称:", TextInput(Draft, nameof(DesktopSettings.Symbol)));
        Field(left, 1, "主币名:", TextInput(Draft, nameof(DesktopSettings.HostSymbol)));
        Field(left, 2, "对冲币名:", TextInput(Draft, nameof(DesktopSettings.HedgeSymbol)));
        Field(left, 3, "手数倍数:", Pair(Number(Draft, nameof(DesktopSettings.HostLotMultiplier), 2, 0, 1_000_000),
            Number(Draft, nameof(DesktopSettings.HedgeLotMultiplier), 2, 0, 1_000_000)));
        Field(left, 4, "数据倍数:", Pair(Number(Draft, nameof(DesktopSettings.HostDataMultiplier), 2, 0, 1_000_000),
            Number(Draft, nameof(DesktopSettings.HedgeDataMultiplier), 2, 0, 1_000_000)));
        Field(left, 5, "进位:", Pair(Number(Draft, nameof(DesktopSettings.HostDigits), 0, 0, 8),
            Number(Draft, nameof(DesktopSettings.HedgeDigits), 0, 0, 8)));
        Field(left, 6, "数据偏移:", Number(Draft, nameof(DesktopSettings.DataOffset), 0, -1_000_000, 1_000_000));
        Field(left, 7, "进单量:", Number(Draft, nameof(DesktopSettings.EntryCount), 0, 1, 20));
        // These two inputs are kept in locals so that tooltips can be attached to them below.
        var quotes = Number(Draft, nameof(DesktopSettings.DataFluctuation), 0, 0, 1_000_000);
        var adjacentTicks = Number(Draft, nameof(DesktopSettings.FluctuationCount), 0, 0, 1_000_000);
        Field(left, 8, "数据波动:", Pair(quotes, adjacentTicks));
        var quoteTips = new ToolTip();
        quoteTips.SetToolTip(quotes, "第一项：连续报价缓存条数。未变化的报价不重复记录，0 条将无法通过历史入场判断。");
        quoteTips.SetToolTip(adjacentTicks, "第二项：相邻计算点差允许波动幅度；0 关闭幅度检查，但仍要求每条报价通过方向阈值。");
        // The ToolTip is not in any Controls collection, so it is disposed here when the form
        // closes.
        FormClosed += (_, _) => quoteTips.Dispose();
        Field(left, 9, "数据同步:", Pair(Number(Draft, nameof(DesktopSettings.SyncSeconds), 0, 0, 1_000_000),
            Number(Draft, nameof(DesktopSettings.SyncCount), 0, 0, 1_000_000)));
        Field(left, 10, "保证金:", Pair(Number(Draft, nameof(DesktopSettings.HostMargin), 0, 0, 1_000_000),
            Number(Draft, nameof(DesktopSettings.HedgeMargin), 0, 0, 1_000_000)));
        Field(left, 11, "每手U数:", Number(Draft, nameof(DesktopSettings.UnitsPerLot), 0, 0, 1_000_000));
        Field(left, 12, "每手费用:", Number(Draft, nameof(DesktopSettings.FeePerLot), 2, 0, 1_000_000));
        Field(left, 13, "主点差:", Number(Draft, nameof(DesktopSettings.HostSpread), 0, 0, 1_000_000));
        Field(left, 14, "对冲点差:", Number(Draft, nameof(DesktopSettings.HedgeSpread), 0, 0, 1_000_000));
        Field(left, 15, "滑点:", Pair(Number(Draft, nameof(DesktopSettings.Slippage), 0, 0, 1_000_000),
            Number(Draft, nameof(DesktopSettings.SlippagePause), 0, 0, 1_000_000)));
        Field(left, 16, "持仓时间:", Number(Draft, nameof(DesktopSettings.HoldingSeconds), 0, 0, 1_000_000));
        Field(left, 17, "进单间隔:", Number(Draft, nameof(DesktopSettings.EntryInterval), 0, 0, 1_000_000));
        Field(left, 18, "每单间隔:", Number(Draft, nameof(DesktopSettings.PerOrderInterval), 0, 0, 1_000_000));
        Field(left, 19, "进单模式:", Choice(Draft, nameof(DesktopSettings.EntryMode), "同进同出", "主端先发", "对冲端先发"));
        Field(left, 20, "出单模式:", Choice(Draft, nameof(DesktopSettings.ExitMode), "同进同出", "主端先发", "对冲端先发"));
        layout.Controls.Add(left, 0, 0);

        // The advanced rows run from 0 to 13, and the notice fills rows 17 and 18, so 19 rows are
        // used.
        var advanced = Rows(84, 19, 27);
        Field(advanced, 0, "自动清仓:", Toggle(Draft, nameof(DesktopSettings.AutoClear)));
        var weekend = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, WrapContents = false,
            Margin = Padding.Empty,
            Controls =
            {
                new Label { Text = "周六", AutoSize = true, Padding = new(0, 5, 0, 0) },
                Toggle(Draft, nameof(DesktopSettings.Saturday)),
                new Label { Text = "周日", AutoSize = true, Padding = new(0, 5, 0, 0) },
                Toggle(Draft, nameof(DesktopSettings.Sunday))
            }
        };
        Field(advanced, 1, "周末:", weekend);
        Field(advanced, 2, "进单时间:", Pair(TextInput(Draft, nameof(DesktopSettings.EntryStart)),
            TextInput(Draft, nameof(DesktopSettings.EntryEnd))));
        Field(advanced, 3, "开始时间:", Pair(TextInput(Draft, nameof(DesktopSettings.OpenStart)),
            TextInput(Draft, nameof(DesktopSettings.OpenEnd))));
        // Speed is bound through an explicit getter value and setter lambda rather than a property
        // name. The segment order "正常", "高速", "极速" therefore maps to values 0, 1 and 2.
        Field(advanced, 4, "速度模式:", Segments(Draft.EvaluationSpeed, value => Draft.EvaluationSpeed = value,
            "正常", "高速", "极速"));
        Field(advanced, 5, "智能显示:", Toggle(Draft, nameof(DesktopSettings.VoiceDisplay)));
        Field(advanced, 6, "智能预判:", Toggle(Draft, nameof(DesktopSettings.SmartPrediction)));
        Field(advanced, 7, "智能按钮:", ToggleText(Draft, nameof(DesktopSettings.SmartProfitButton), "盈利平仓"));
        // This toggle is kept in a local so that the shared ToolTip can describe it.
        var entryProfit = Toggle(Draft, nameof(DesktopSettings.EntryProfit));
        Field(advanced, 8, "进单机制:", entryProfit);
        quoteTips.SetToolTip(entryProfit, "原版 AIescape：盈利模式持仓超过3／6小时后调整盈利阈值。智能预判是另一个用于按钮显示的开关。");
        Field(advanced, 9, "进单等待:", Toggle(Draft, nameof(DesktopSettings.EntryWait)));
        Field(advanced, 10, "强制平衡:", Toggle(Draft, nameof(DesktopSettings.ForcedBalance)));
        Field(advanced, 11, "出单模式:", ToggleState(Draft, nameof(DesktopSettings.PointsExit), "按【点位】出单", "按【盈利】出单"));
        Field(advanced, 12, "显示报价:", ToggleState(Draft, nameof(DesktopSettings.ShowQuotes), "显示", "隐藏"));
        Field(advanced, 13, "智能IP:", ToggleState(Draft, nameof(DesktopSettings.SmartIp), "开启", "关闭"));
        var notice = new Label
        {
            Text = "基础门控已接入\n高级策略仍待核对", Dock = DockStyle.Fill,
            ForeColor = Color.DimGray,
            TextAlign = ContentAlignment.BottomLeft
        };
        // The notice spans both columns and two rows, anchored at the bottom left.
        advanced.Controls.Add(notice, 0, 17);
        advanced.SetColumnSpan(notice, 2);
        advanced.SetRowSpan(notice, 2);
        layout.Controls.Add(advanced, 1, 0);

        var save = Primary("保存设置");
        // Each failed check returns early without setting DialogResult, so the dialog stays open
        // with the user's edits intact.
        save.Click += (_, _) =>
        {
            var required = new[] { Draft.Symbol, Draft.HostSymbol, Draft.HedgeSymbol };
            // A null, empty or whitespace-only symbol blocks saving. This is checked before the
            // times, so only one message shows at a time.
            if (required.Any(string.IsNullOrWhiteSpace))
            {
                MessageBox.Show(this, "请填写币名、主币名和对冲币名");
                return;
            }
            var times = new[] { Draft.EntryStart, Draft.EntryEnd, Draft.OpenStart, Draft.OpenEnd };
            // Exact parsing with the invariant culture rejects values such as "25:00", "0930" or
            // an empty string. All four fields must pass.
            if (times.Any(value => !TimeOnly.TryParseExact(value, "HH:mm",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out _)))
            {
                MessageBox.Show(this, "时间请填写为 HH:mm，例如 09:30");
                return;
            }
            // Setting DialogResult on a modal form closes it and reports OK to the caller.
            DialogResult = DialogResult.OK;
        };
        layout.Controls.Add(save, 0, 1);
        layout.Controls.Add(ToggleText(Draft, nameof(DesktopSettings.LoopOrders), "循环下单"), 1, 1);
        Content.Controls.Add(layout);
    }

    /// <summary>
    /// Puts a toggle and a caption side by side. The caption gets the same 5 px top padding as the
    /// weekend labels.
    /// </summary>
    private static Control ToggleText(object source, string property, string text) =>
        new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty,
            Controls = { Toggle(source, property), new Label
            {
                Text = text, AutoSize = true,
                Padding = new(0, 5, 0, 0)
            } }
        };
}
