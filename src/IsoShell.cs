using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace IsoShell
{
    public static class UI
    {
        public static readonly Color Paper = Color.FromArgb(245, 247, 250);
        public static readonly Color Ink = Color.FromArgb(31, 41, 55);
        public static readonly Color Muted = Color.FromArgb(107, 114, 128);
        public static readonly Color Green = Color.FromArgb(22, 135, 90);
        public static readonly Color Line = Color.FromArgb(221, 227, 234);

        /// <summary>
        /// No icon art exists, so this builds a 16x16 32-bit .ico of one accent-coloured square
        /// as a placeholder.
        /// </summary>
        public static byte[] DefaultIconBytes()
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(stream)) {
                w.Write((short)0); w.Write((short)1); w.Write((short)1);
                w.Write((byte)16); w.Write((byte)16); w.Write((short)0); w.Write((short)1); w.Write((short)32); w.Write(40 + 16 * 16 * 4 + 16 * 4); w.Write(22);
                // The bitmap header counts the XOR and AND masks together, hence twice the height.
                w.Write(40); w.Write(16); w.Write(32); w.Write((short)1); w.Write((short)32); w.Write(0); w.Write(16 * 16 * 4); w.Write(0); w.Write(0); w.Write(0); w.Write(0);
                for (int i = 0; i < 16 * 16; i++) w.Write(Green.ToArgb());
                w.Write(new byte[16 * 4]);
                return stream.ToArray();
            }
        }

        public static Icon LoadIcon(byte[] bytes) { using (MemoryStream stream = new MemoryStream(bytes)) return new Icon(stream); }

        public static FlowText Text(string text, float size, Color color) { return new FlowText { Text = text, Font = new Font("Microsoft YaHei UI", size), ForeColor = color }; }

        public static TableLayoutPanel Stack()
        {
            TableLayoutPanel stack = new TableLayoutPanel { ColumnCount = 1, RowCount = 0, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Top, Margin = new Padding(0), Padding = new Padding(0) };
            stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            return stack;
        }

        public static void Add(TableLayoutPanel stack, Control control, int gap)
        {
            control.Margin = new Padding(0, 0, 0, gap);
            stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            stack.Controls.Add(control, 0, stack.RowCount++);
        }

        /// <summary>
        /// Two columns: the first takes the free width and the second fits its content, or, when
        /// equal, each takes half.
        /// </summary>
        public static TableLayoutPanel Columns(bool equal)
        {
            TableLayoutPanel columns = new TableLayoutPanel { ColumnCount = 2, RowCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Top, Margin = new Padding(0), Padding = new Padding(0) };
            columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, equal ? 50 : 100));
            columns.ColumnStyles.Add(equal ? new ColumnStyle(SizeType.Percent, 50) : new ColumnStyle(SizeType.AutoSize));
            columns.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            return columns;
        }

        public static TableLayoutPanel PathRow(TextBox box, Button button)
        {
            TableLayoutPanel row = Columns(false);
            box.Dock = DockStyle.Fill; box.Margin = new Padding(0, 0, 10, 0);
            button.Margin = new Padding(0);
            row.Controls.Add(box, 0, 0); row.Controls.Add(button, 1, 0);
            return row;
        }

        public static TextBox Input(bool secret) { return new TextBox { UseSystemPasswordChar = secret, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Microsoft YaHei UI", 11), ForeColor = Ink, BackColor = Color.White }; }

        public static Button Button(string text, bool primary)
        {
            Button button = new Button { Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlatStyle = FlatStyle.Flat, UseMnemonic = false, Cursor = Cursors.Hand, Padding = new Padding(14, 6, 14, 6), Font = new Font("Microsoft YaHei UI", 9.5f), BackColor = primary ? Green : Color.White, ForeColor = primary ? Color.White : Ink };
            button.FlatAppearance.BorderColor = primary ? Green : Line;
            return button;
        }

        public static void OpenFolder(string path)
        {
            if (String.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) throw new DirectoryNotFoundException("目录不存在，请先选择已有的下载目录。");
            Process.Start("explorer.exe", "\"" + Path.GetFullPath(path) + "\"");
        }

        /// <summary>
        /// Binary units: GiB with two decimals, MiB and KiB with one, plain bytes below that.
        /// </summary>
        public static string Size(long bytes)
        {
            if (bytes >= 1L << 30) return (bytes / 1073741824.0).ToString("0.00") + " GiB";
            if (bytes >= 1L << 20) return (bytes / 1048576.0).ToString("0.0") + " MiB";
            if (bytes >= 1L << 10) return (bytes / 1024.0).ToString("0.0") + " KiB";
            return bytes + " B";
        }
    }

    /// <summary>
    /// A label that wraps to its width and grows to the height of its text; '&amp;' shows as is.
    /// </summary>
    public sealed class FlowText : Label
    {
        public FlowText() { AutoSize = false; Dock = DockStyle.Top; UseMnemonic = false; }
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Fit(); }
        protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); Fit(); }
        protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); Fit(); }
        private int Measure(int width) { return TextRenderer.MeasureText(Text.Length == 0 ? " " : Text, Font, new Size(Math.Max(1, width - Padding.Horizontal), 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height + Padding.Vertical; }
        // Table rows that size to content read the control's own height, so the height follows
        // the text and a longer message pushes the rows below it down. Docked to the top, the
        // row may be taller than the text without the layout fighting this.
        private void Fit() { if (!AutoSize && Width > 0) { int height = Measure(Width); if (Height != height) Height = height; } }
    }

    /// <summary>
    /// A white panel with a one-pixel border in UI.Line.
    /// </summary>
    public sealed class Surface : Panel
    {
        public Surface() { BackColor = Color.White; DoubleBuffered = true; ResizeRedraw = true; }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Pen pen = new Pen(UI.Line)) e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
    }
}
