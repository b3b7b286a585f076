using System.Reflection;

namespace HedDesktop;

/// <summary>
/// The name and text colour the windows share with the main window.
/// </summary>
internal static class EvtetorApplication
{
    public const string ProductName = "zalmenia";
    public static readonly Color Ink = Color.FromArgb(70, 76, 92);
}

/// <summary>
/// The base of every dialog: the title and size, centred on the owner, in the main window's font
/// and colours. Each dialog fills Content. The builders bind a control to a property of a draft, so
/// what the user edits is written straight back to it.
/// </summary>
internal class HedDialog : Form
{
    static readonly Color Workspace = Color.FromArgb(232, 241, 244), Accent = Color.FromArgb(106, 122, 230);

    protected Panel Content { get; } = new() { Dock = DockStyle.Fill, Padding = new Padding(8) };

    /// <summary>
    /// A window that sizes itself; it can be resized.
    /// </summary>
    protected HedDialog(string title)
    {
        Text = title;
        Font = new Font("Microsoft YaHei UI", 9F);
        BackColor = Workspace;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        ShowInTaskbar = false;
        Controls.Add(Content);
    }

    /// <summary>
    /// A scrollable dialog keeps its content at the given size and scrolls it when the window is
    /// smaller, as on a short screen. Only a resizable dialog can be resized or maximised.
    /// </summary>
    protected HedDialog(string title, int width, int height, bool scrollable, bool resizable) : this(title)
    {
        ClientSize = new Size(width, height);
        FormBorderStyle = resizable ? FormBorderStyle.Sizable : FormBorderStyle.FixedDialog;
        MaximizeBox = resizable;
        Content.AutoScroll = scrollable;
        if (scrollable) Content.AutoScrollMinSize = ClientSize;
    }

    protected Panel FormBody()
    {
        Content.Padding = Padding.Empty;
        return Content;
    }

    /// <summary>
    /// Two columns, the labels at a fixed width and the fields taking the rest, in rows of one height.
    /// </summary>
    protected static TableLayoutPanel Rows(int labelWidth, int rowCount, int rowHeight)
    {
        var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = rowCount + 1 };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, labelWidth));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        for (int row = 0; row < rowCount; row++) table.RowStyles.Add(new RowStyle(SizeType.Absolute, rowHeight));
        // An empty last row takes the height left over, so the last field keeps its own height.
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        return table;
    }

    protected static void Field(TableLayoutPanel table, int row, string label, Control control)
    {
        control.Dock = DockStyle.Fill;
        table.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, row);
        table.Controls.Add(control, 1, row);
    }

    static PropertyInfo Property(object source, string property) => source.GetType().GetProperty(property)!;

    protected static TextBox TextInput(object source, string property)
    {
        var info = Property(source, property);
        var box = new TextBox { Text = (string)info.GetValue(source) };
        box.TextChanged += (_, _) => info.SetValue(source, box.Text);
        return box;
    }

    protected static NumericUpDown Number(object source, string property, int decimals, decimal min, decimal max)
    {
        var info = Property(source, property);
        var number = new NumericUpDown { DecimalPlaces = decimals, Minimum = min, Maximum = max };
        number.Value = Math.Min(max, Math.Max(min, (decimal)info.GetValue(source)));
        number.ValueChanged += (_, _) => info.SetValue(source, number.Value);
        return number;
    }

    protected static CheckBox Toggle(object source, string property)
    {
        var info = Property(source, property);
        var box = new CheckBox { AutoSize = true, Checked = (bool)info.GetValue(source) };
        box.CheckedChanged += (_, _) => info.SetValue(source, box.Checked);
        return box;
    }

    /// <summary>
    /// A toggle whose text tells its state: onText while checked, offText otherwise.
    /// </summary>
    protected static CheckBox ToggleState(object source, string property, string onText, string offText)
    {
        var box = Toggle(source, property);
        box.Text = box.Checked ? onText : offText;
        box.CheckedChanged += (_, _) => box.Text = box.Checked ? onText : offText;
        return box;
    }

    /// <summary>
    /// The property holds the index of the chosen item.
    /// </summary>
    protected static ComboBox Choice(object source, string property, params string[] items)
    {
        var info = Property(source, property);
        var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        box.Items.AddRange(items);
        box.SelectedIndex = (int)info.GetValue(source);
        box.SelectedIndexChanged += (_, _) => info.SetValue(source, box.SelectedIndex);
        return box;
    }

    /// <summary>
    /// One choice among the labels; changed gets the index of the one chosen.
    /// </summary>
    protected static Control Segments(int value, Action<int> changed, params string[] labels)
    {
        var panel = new FlowLayoutPanel { WrapContents = false, Margin = Padding.Empty };
        for (int index = 0; index < labels.Length; index++)
        {
            int choice = index;
            var option = new RadioButton { Text = labels[index], AutoSize = true, Checked = index == value };
            option.CheckedChanged += (_, _) => { if (option.Checked) changed(choice); };
            panel.Controls.Add(option);
        }
        return panel;
    }

    /// <summary>
    /// Two fields side by side, each half the width.
    /// </summary>
    protected static Control Pair(Control left, Control right)
    {
        var pair = new TableLayoutPanel { ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
        pair.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        pair.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        left.Dock = right.Dock = DockStyle.Fill;
        pair.Controls.Add(left, 0, 0);
        pair.Controls.Add(right, 1, 0);
        return pair;
    }

    protected static Button Primary(string text) => new()
    {
        Text = text, Dock = DockStyle.Fill, Margin = new Padding(3, 1, 3, 1), BackColor = Accent, ForeColor = Color.White,
        FlatStyle = FlatStyle.Flat
    };

    protected static Label Label(string text, int x, int y) => new() { Text = text, Location = new Point(x, y), AutoSize = true };

    protected static Button Button(string text, int width, int height) => new() { Text = text, Size = new Size(width, height) };
}
