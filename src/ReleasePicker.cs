/*
 * A paged list control that draws releases in a grid and lets the user pick one by mouse or arrow
 * keys. Cells are filled column by column, so item number page * Capacity + i sits in column i /
 * rows and row i % rows; painting, clicks and keys all use this mapping. Fit derives the column
 * and row counts from the control's size and a scale factor, then clamps the current page. Every
 * change to the selection or page raises SelectionChanged or PageChanged so the host can refresh
 * its own display.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using IsoShell;

namespace QuickInstall
{
    public sealed class ReleasePicker : Control
    {
        /// <summary>
        /// Starts empty rather than null so Length checks work before SetItems is first called.
        /// </summary>
        private Release[] items = new Release[] { };
        /// <summary>
        /// selected is an index into items; -1 means no selection. page is zero-based.
        /// </summary>
        private int page, columns = 3, rows = 8, selected = -1;
        public event EventHandler SelectionChanged;
        public event EventHandler PageChanged;
        /// <summary>
        /// Returns null instead of throwing when the index is -1 or past the end of a replaced
        /// list.
        /// </summary>
        public Release Selected { get { return selected < 0 || selected >= items.Length ? null : items[selected]; } }
        /// <summary>
        /// One-based for display, while the field stays zero-based.
        /// </summary>
        public int Page { get { return page + 1; } }
        /// <summary>
        /// Rounds up, and an empty list still counts as one page: 50 items at capacity 24 gives (50
        /// + 23) / 24 = 3.
        /// </summary>
        public int PageCount { get { return Math.Max(1, (items.Length + Capacity - 1) / Capacity); } }
        /// <summary>
        /// Never below 1, so the divisions in PageCount and the page arithmetic cannot divide by
        /// zero.
        /// </summary>
        private int Capacity { get { return Math.Max(1, columns * rows); } }
        public ReleasePicker()
        {
            DoubleBuffered = true; TabStop = true; BackColor = Color.White; Dock = DockStyle.Fill; MinimumSize = new Size(0, 120);
            AccessibleName = "Ansys 版本列表"; Cursor = Cursors.Hand;
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.OptimizedDoubleBuffer, true);
            Font = new Font("Microsoft YaHei UI", 10);
        }
        public void SetItems(Release[] releases)
        {
            // The old id is captured before the array is swapped, because Selected reads from
            // items.
            string old = Selected == null ? null : Selected.Id; items = releases; selected = -1;
            // With duplicate ids, the loop keeps the last match.
            for (int i = 0; i < items.Length; i++) if (items[i].Id == old) selected = i;
            // Falls back to the first item when the old selection is gone; an empty list leaves
            // -1.
            if (selected < 0 && items.Length > 0) selected = 0;
            // Fit also re-clamps the page, since the new list may have fewer pages than the old
            // one.
            Fit(); Invalidate(); if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty);
        }
        /// <summary>
        /// Clamped to the valid page range; PageChanged fires even when the page did not move.
        /// </summary>
        public void MovePage(int delta) { page = Math.Max(0, Math.Min(PageCount - 1, page + delta)); Invalidate(); if (PageChanged != null) PageChanged(this, EventArgs.Empty); }
        protected override void OnResize(EventArgs e) { base.OnResize(e); Fit(); }
        private void Fit() {
            using (Graphics g = CreateGraphics()) {
                // Uses whichever is larger, screen DPI or font size, so a larger font widens the
                // column breakpoints even at 96 DPI.
                float scale = Math.Max(g.DpiX / 96f, Font.SizeInPoints / 10f);
                // At scale 1, a width of 800 gives 3 columns, 500 gives 2 and 400 gives 1.
                columns = Width >= 740f * scale ? 3 : Width >= 440f * scale ? 2 : 1;
                // Row height is at least 40 scaled pixels and at least two text lines plus 10. If
                // that comes to 48, a height of 400 gives 8 rows.
                int readable = Math.Max((int)(40 * scale), Font.Height * 2 + 10);
                rows = Math.Max(1, Height / readable);
            }
            // A resize that adds capacity can leave page past the end, so it is pulled back to the
            // last page.
            page = Math.Max(0, Math.Min(page, PageCount - 1));
            if (PageChanged != null) PageChanged(this, EventArgs.Empty); Invalidate();
        }
        /// <summary>
        /// Fit calls CreateGraphics, so a font change is ignored until the window handle exists.
        /// </summary>
        protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); if (IsHandleCreated) Fit(); }
        /// <summary>
        /// Column-major layout: with 8 rows, local index 11 lands in column 1, row 3.
        /// </summary>
        private Rectangle Cell(int local) { int cellWidth = Width / columns, cellHeight = Math.Max(1, Height / rows); return new Rectangle((local / rows) * cellWidth, (local % rows) * cellHeight, cellWidth, cellHeight); }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e); float scale = Math.Max(e.Graphics.DpiX / 96f, Font.SizeInPoints / 10f); int pad = (int)(18 * scale);
            using (Pen line = new Pen(UI.Line)) using (SolidBrush wash = new SolidBrush(Color.FromArgb(235, 242, 254))) using (SolidBrush dot = new SolidBrush(UI.Green)) using (Font small = new Font("Microsoft YaHei UI", Math.Max(8, Font.Size - 1))) {
                for (int i = 0; i < Capacity && page * Capacity + i < items.Length; i++) {
                    int n = page * Capacity + i; Release item = items[n]; Rectangle cell = Cell(i);
                    if (n == selected) e.Graphics.FillRectangle(wash, Rectangle.Inflate(cell, -3, -2));
                    int cy = cell.Top + cell.Height / 2, r = (int)(6 * scale);
                    using (Pen ring = new Pen(n == selected ? UI.Green : Color.FromArgb(184, 196, 213), 1.4f)) e.Graphics.DrawEllipse(ring, cell.Left + pad, cy - r, r * 2, r * 2);
                    if (n == selected) e.Graphics.FillEllipse(dot, cell.Left + pad + r / 2, cy - r / 2, r, r);
                    Rectangle label = new Rectangle(cell.Left + pad + r * 2 + (int)(12 * scale), cell.Top, cell.Width - pad * 2 - r * 2, cell.Height);
                    // The size column is wide enough for the sample string measured in the smaller
                    // font, so the size figures line up across rows.
                    int sizeWidth = Math.Max((int)(94 * scale), TextRenderer.MeasureText(e.Graphics, "999.99 GiB", small).Width);
                    TextRenderer.DrawText(e.Graphics, item.Name, Font, new Rectangle(label.Left, label.Top, Math.Max(40, label.Width - sizeWidth), label.Height), item.Ready ? UI.Ink : UI.Muted, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                    // 1073741824 bytes is one GiB, so 5368709120 shows as 5.00 GiB. A size of zero
                    // or less shows the placeholder text instead.
                    TextRenderer.DrawText(e.Graphics, item.Size > 0 ? (item.Size / 1073741824.0).ToString("0.00") + " GiB" : "待检查", small, new Rectangle(cell.Right - sizeWidth - pad, cell.Top, sizeWidth, cell.Height), UI.Muted, TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
                    e.Graphics.DrawLine(line, cell.Left + pad, cell.Bottom - 1, cell.Right - pad, cell.Bottom - 1);
                }
                // Vertical dividers between columns, inset 10 pixels at the top and bottom.
                for (int c = 1; c < columns; c++) e.Graphics.DrawLine(line, c * (Width / columns), 10, c * (Width / columns), Height - 10);
            }
            if (items.Length == 0) TextRenderer.DrawText(e.Graphics, "暂无可安装版本，请刷新列表或联系管理员。", Font, ClientRectangle, UI.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
        /// <summary>
        /// Focus is taken first so arrow keys work after a click. Only cells that hold an item on
        /// the current page can be selected.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (!Enabled) return; Focus(); for (int i = 0; i < Capacity; i++) if (Cell(i).Contains(e.Location) && page * Capacity + i < items.Length) { selected = page * Capacity + i; Invalidate(); if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty); break; } }
        /// <summary>
        /// Without this override, arrow keys would move focus between controls and never reach
        /// OnKeyDown.
        /// </summary>
        protected override bool IsInputKey(Keys keyData) { return keyData == Keys.Up || keyData == Keys.Down || keyData == Keys.Left || keyData == Keys.Right || base.IsInputKey(keyData); }
        /// <summary>
        /// Left and Right step by rows, which reaches the same row of the next column. With 8 rows,
        /// index 22 plus Right becomes 30. The result is clamped to the list, and the page is set
        /// to the one that holds the selection.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e) { base.OnKeyDown(e); int delta = e.KeyCode == Keys.Down ? 1 : e.KeyCode == Keys.Up ? -1 : e.KeyCode == Keys.Right ? rows : e.KeyCode == Keys.Left ? -rows : 0; if (delta != 0 && items.Length > 0) { selected = Math.Max(0, Math.Min(items.Length - 1, selected + delta)); page = selected / Capacity; Invalidate(); if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty); if (PageChanged != null) PageChanged(this, EventArgs.Empty); } }
    }
}
