/*
 * The download list: one owner-drawn row per item with its category icon, title, size, progress,
 * status, speed and time left, and the date it was added. The rows shown are replaced as a whole by
 * SetRows; the selection is kept in Item.Checked, so it survives a rebuild. Click selects, Ctrl
 * adds, the wheel scrolls; double-click raises Opened and right-click raises Menu at the point in
 * the table's own coordinates.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Renravex
{
    /// <summary>
    /// Paints only the rows in view and maps clicks to rows using the scroll offset in top; every
    /// position comes from RowH, so changing the row height moves hit-testing and painting
    /// together.
    /// </summary>
    internal class Table : Painted
    {
        /// <summary>
        /// Rows returns this same list, not a copy; SetRows swaps in a new list rather than filling
        /// this one.
        /// </summary>
        List<Item> rows = new List<Item>();
        /// <summary>
        /// Pixel offset of the view into the full list of rows; ScrollBy keeps it between 0 and the
        /// total row height minus Height.
        /// </summary>
        int top;

        /// <summary>
        /// Raised after clicks or SelectAll change the selection; SetRows does not raise it.
        /// </summary>
        public event Action Changed;
        public event Action<Item> Opened;
        public event Action<Point> Menu;

        public Table()
        {
            BackColor = Theme.Back;
            // Lets the Focus call in OnMouseDown take effect, so wheel events come to the table.
            SetStyle(ControlStyles.Selectable, true);
            TabStop = true;
        }

        public List<Item> Rows { get { return rows; } }
        /// <summary>
        /// A new list on each call, in row order, holding only the checked items.
        /// </summary>
        public List<Item> Selection { get { return rows.Where(i => i.Checked).ToList(); } }

        /// <summary>
        /// The one row height; At, ScrollBy and OnPaint all divide or multiply by it.
        /// </summary>
        int RowH { get { return Px(46); } }

        public void SetRows(IEnumerable<Item> items)
        {
            rows = items.ToList();
            // Re-clamps top for the new count, so a shorter list cannot leave the view scrolled
            // past its end.
            ScrollBy(0);
            Invalidate();
        }

        public void SelectAll(bool on)
        {
            foreach (Item i in rows) i.Checked = on;
            Invalidate();
            if (Changed != null) Changed();
        }

        /// <summary>
        /// Any state other than the four named ones falls to the default and reads as failed, with
        /// the error appended when there is one.
        /// </summary>
        public static string StatusText(Item i)
        {
            switch (i.State)
            {
                case State.Queued: return L.T("កំពុងរង់ចាំ", "Waiting");
                case State.Active: return L.T("កំពុងទាញយក ", "Downloading ") + i.Percent + "%";
                case State.Paused: return L.T("បានផ្អាក ", "Paused ") + i.Percent + "%";
                case State.Done: return L.T("ចប់រួច", "Finished");
                default:
                    return L.T("មានបញ្ហា", "Failed") + (string.IsNullOrEmpty(i.Error) ? "" : ": " + i.Error);
            }
        }

        /// <summary>
        /// Row index under a point: with RowH 46 and top 100, Y 20 gives 120 / 46 = 2; below the
        /// last row it gives -1.
        /// </summary>
        int At(Point p)
        {
            int i = (p.Y + top) / RowH;
            // The Y check is needed because integer division truncates toward zero, so Y -10 with
            // top 0 would still give row 0.
            return p.Y >= 0 && i < rows.Count ? i : -1;
        }

        void ScrollBy(int by)
        {
            // Min is applied before Max, so a list shorter than the view gives 0: 3 rows of 46
            // with Height 400 gives Min(-262, …), which Max lifts to 0.
            top = Math.Max(0, Math.Min(rows.Count * RowH - Height, top + by));
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // One notch (Delta 120) moves three rows: -120 * 3 * 46 / 120 = -138 px. Multiplying
            // before dividing keeps small touchpad deltas, such as 40, from rounding to zero.
            ScrollBy(-e.Delta * 3 * RowH / 120);
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            int i = At(e.Location);
            if (e.Button == MouseButtons.Right)
            {
                // A right-click outside the rows neither changes the selection nor opens the menu.
                if (i < 0) return;
                // A right-click on an unselected row makes it the only selection; on an already
                // selected row it keeps a multi-row selection, so the menu acts on all of them.
                if (!rows[i].Checked) { foreach (Item r in rows) r.Checked = false; rows[i].Checked = true; Picked(); }
                if (Menu != null) Menu(e.Location);
                return;
            }
            if (e.Button != MouseButtons.Left) return;
            // A left click below the rows clears the selection, unless Ctrl is held.
            if (i < 0) { if (!ModifierKeys.HasFlag(Keys.Control)) SelectAll(false); return; }
            // Ctrl toggles just this row and leaves the others as they are.
            if (ModifierKeys.HasFlag(Keys.Control)) rows[i].Checked = !rows[i].Checked;
            else { foreach (Item r in rows) r.Checked = false; rows[i].Checked = true; }
            Picked();
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            int i = At(e.Location);
            // Only a left double-click on a row raises Opened; double-clicks outside the rows are
            // ignored.
            if (e.Button == MouseButtons.Left && i >= 0 && Opened != null) Opened(rows[i]);
        }

        void Picked()
        {
            Invalidate();
            if (Changed != null) Changed();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            // Re-clamps top in case Height changed since the last scroll, for example after a
            // resize.
            ScrollBy(0);
            // With Width 1000 and Px(n) equal to n, the column edges below come out as date 860,
            // speed 710, status 540, progress 410 and size 320.
            int h = RowH;
            // Columns from the right: date, speed and time left, status, progress, size; the title
            // takes what is left.
            int date = Width - Px(140), rate = date - Px(150), status = rate - Px(170), bar = status - Px(130), size = bar - Px(90);
            using (Font f = Theme.Font(9.5f))
            using (Font small = Theme.Font(8.5f))
            {
                // Starts at the first row that is even partly visible and stops once a row's top
                // passes the bottom: with top 100 and h 46, row 2 is drawn at y -8.
                for (int n = top / h; n < rows.Count && n * h - top < Height; n++)
                {
                    Item i = rows[n];
                    // Insets each row 8 px on both sides and leaves a 4 px gap below it.
                    Rectangle r = new Rectangle(Px(8), n * h - top, Width - Px(16), h - Px(4));
                    if (i.Checked) Theme.FillRound(g, Theme.Hover, r, Px(8));
                    // Adds a thin mint bar on the left edge of each selected row.
                    if (i.Checked) Theme.FillRound(g, Theme.Mint, new Rectangle(r.X, r.Y + Px(10), Px(3), r.Height - Px(20)), Px(1));
                    // Items with a Parent are indented 22 px, so they sit under the item they
                    // belong to.
                    int indent = i.Parent != null ? Px(22) : 0;
                    Theme.Icon(g, i.Category.ToString().ToLowerInvariant(), r.X + Px(12) + indent, r.Y + (r.Height - Px(20)) / 2f, Px(20),
                        i.State == State.Done ? Theme.Mint : Theme.Muted);
                    // Note is drawn in front of the title, and the title is clipped 10 px before
                    // the size column.
                    Theme.Text(g, i.Note + i.Title, f, new Rectangle(r.X + Px(44) + indent, r.Y, size - r.X - Px(54) - indent, r.Height), Theme.Ink);
                    Theme.Text(g, Files.Size(i.Size), small, new Rectangle(size, r.Y, Px(80), r.Height), Theme.Muted);
                    // The last argument is true only for failed items.
                    Theme.Progress(g, new RectangleF(bar, r.Y + (r.Height - Px(8)) / 2f, Px(110), Px(8)), i.Percent, i.State == State.Failed);
                    Color ink = i.State == State.Failed ? Theme.Red : i.State == State.Done ? Theme.Mint
                              : i.State == State.Active ? Theme.Ink : Theme.Muted;
                    Theme.Text(g, StatusText(i), small, new Rectangle(status, r.Y, Px(160), r.Height), ink);
                    // Speed and time left appear only while downloading; a speed of 0 or less
                    // shows "..." instead.
                    if (i.State == State.Active)
                        Theme.Text(g, (i.Speed > 0 ? Files.Size((long)i.Speed) + "/s" : "...") + "  ·  " + Files.Time(i.Eta),
                            small, new Rectangle(rate, r.Y, Px(140), r.Height), Theme.Mint);
                    Theme.Text(g, i.Added.ToString("yyyy-MM-dd HH:mm"), small, new Rectangle(date, r.Y, Px(124), r.Height), Theme.Muted);
                }
            }
        }
    }
}
