/*
 * Holds the shared pieces of the download manager: two owner-drawn input controls, the saved
 * download and settings model, its JSON storage, and file helpers. Select and Check draw
 * themselves through Theme and the Painted base, and keep their own state that they redraw with
 * Invalidate. Store.Load reads the whole Data object (settings plus every Item) once at startup,
 * and Store.Save writes it back as a whole. Files sorts a path into a Category by extension,
 * decides whether a URL can be fetched directly, and builds safe, unique target paths and readable
 * size and time text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace Renravex
{
    /// <summary>
    /// Drop-down that shows the current choice and opens a DarkMenu of all choices on click or
    /// Space; Up and Down step through the choices without opening it.
    /// </summary>
    internal class Select : Painted   // dark combobox
    {
        private readonly List<string> items;
        private int index;
        private Boolean over;
        public event Action Changed;
        public Select(Int32 selected, params String[] choices)
        {
            // The constructor does not clamp the starting index, so selected must already be a
            // valid position in choices, because OnPaint reads items[index].
            items = choices.ToList();
            index = selected;
            BackColor = Theme.Panel;
            Cursor = Cursors.Hand;
            SetStyle(ControlStyles.Selectable, true);
            TabStop = true;
        }
        public Int32 SelectedIndex
        {
            get { return index; }
            // Clamps into 0..Count-1, so pressing Up on the first entry stays at 0. Changed fires
            // on every assignment, even when the value does not change.
            set { index = Math.Max(0, Math.Min(items.Count - 1, value)); Invalidate(); Changed?.Invoke(); }
        }
        private void Open()
        {
            Focus();
            DarkMenu menu = new DarkMenu { MinimumSize = new Size(Width, 0) };
            for (Int32 i = 0; i < items.Count; i++)
            {
                // Copies the loop variable so each menu item's lambda selects its own position
                // rather than the last value of i.
                Int32 n = i;
                // The current entry gets a check mark and the others get spaces, so all the labels
                // line up in one column.
                ToolStripMenuItem it = menu.Add((i == index ? "✔  " : "      ") + items[i],
                                                () => SelectedIndex = n, true);
                it.AutoSize = false;
                // Each entry is sized to the control, so the menu reads as a list hanging from the
                // box; MinimumSize keeps the menu at least as wide.
                it.Size = new Size(Width - 2, Height - 6);
                it.TextAlign = ContentAlignment.MiddleLeft;
            }
            // Opens just below the control, 2 px under its bottom edge.
            menu.Show(this, new Point(0, Height + 2));
        }
        protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) Open(); }
        protected override void OnMouseEnter(EventArgs e) { over = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { over = false; Invalidate(); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override Boolean IsInputKey(Keys key)
        {
            // Without this, Up and Down would move focus to another control and never reach
            // OnKeyDown.
            return key == Keys.Up || key == Keys.Down || base.IsInputKey(key);
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Up) SelectedIndex = index - 1;
            else if (e.KeyCode == Keys.Down) SelectedIndex = index + 1;
            else if (e.KeyCode == Keys.Space) Open();
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            // The half-pixel inset keeps the one-pixel outline inside the control so it isn't
            // clipped at the right and bottom edges.
            using (GraphicsPath body = Theme.Round(new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f), Px(8)))
            {
                using (SolidBrush fill = new SolidBrush(over ? Theme.Raised : Theme.Back))
                using (Pen pen = new Pen(Focused ? Theme.Mint : Theme.Line))
                {
                    g.FillPath(fill, body);
                    g.DrawPath(pen, body);
                }
            }
            // The text area stops Px(44) short of the right edge, which leaves room for the arrow
            // drawn at Width - Px(26) to Width - Px(16).
            Theme.Text(g, items[index], Font, new Rectangle(Px(12), 0, Width - Px(44), Height), Theme.Ink);
            using (Pen arrow = new Pen(Theme.Muted, 1.6f * S))
            {
                // Three points form a downward chevron centred at Width - Px(21), 5 scaled px wide
                // and 5 tall around the vertical middle.
                g.DrawLines(arrow, new[] { new PointF(Width - Px(26), Height / 2f - Px(2)),
                                           new PointF(Width - Px(21), Height / 2f + Px(3)),
                                           new PointF(Width - Px(16), Height / 2f - Px(2)) });
            }
        }
    }
    /// <summary>
    /// Checkbox drawn as a rounded square with a label; it raises no event, so owners read Checked
    /// when they need it.
    /// </summary>
    internal class Check : Painted
    {
        private Boolean on;
        public Check(String text, Boolean value)
        {
            Text = text;
            on = value;
            BackColor = Theme.Panel;
            Cursor = Cursors.Hand;
            SetStyle(ControlStyles.Selectable, true);
            TabStop = true;
        }
        public Boolean Checked
        {
            get { return on; }
            set { on = value; Invalidate(); }
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Takes focus first so the focus outline is drawn on the toggle's repaint.
            if (e.Button == MouseButtons.Left) { Focus(); Checked = !on; }
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Space) Checked = !on;
        }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            Rectangle box = new Rectangle(Px(1), (Height - Px(18)) / 2, Px(18), Px(18));
            if (on)
            {
                Theme.FillRound(g, Theme.Green, box, Px(5));
                Theme.Icon(g, "done", box.X + Px(2), box.Y + Px(2), Px(14), Color.White);
            }
            // The outline is mint only while focused and focus cues are shown; otherwise it is
            // green when on and muted when off.
            using (GraphicsPath p = Theme.Round(box, Px(5)))
            using (Pen pen = new Pen(Focused && ShowFocusCues ? Theme.Mint : on ? Theme.Green : Theme.Muted))
                g.DrawPath(pen, p);
            Theme.Text(g, Text, Font, new Rectangle(Px(28), 0, Width - Px(28), Height), Theme.Ink);
        }
    }
    //  ════════════════ DATA ════════════════
    public class Item
    {
        /// <summary>
        /// Each item gets a 32-character hex id with no dashes at creation; a deserialized item
        /// gets the stored Id through the setter.
        /// </summary>
        public Item() { Id = Guid.NewGuid().ToString("N"); }
        public String Id { get; set; }
        public String Parent { get; set; }           // group id of a photo download
        public Int32 Count { get; set; }             // photos in that group
        public String Url { get; set; }
        public String Referer { get; set; }
        public String Cookie { get; set; }
        public String Title { get; set; }
        public Boolean Direct { get; set; }                // genuine file URL: one plain connection
        public State State { get; set; }
        public Category Category { get; set; }
        public Int32 Percent { get; set; }
        public Int64 Size { get; set; }
        public String FilePath { get; set; }
        public String PartPath { get; set; }
        public String Folder { get; set; }
        public String Quality { get; set; }
        public Boolean Playlist { get; set; }
        public Boolean Force { get; set; }
        public Boolean Photos { get; set; }
        public String Error { get; set; }
        public DateTime Added { get; set; }
        /// <summary>
        /// These internal fields are not public, so JavaScriptSerializer does not save them; they
        /// live only while the app runs.
        /// </summary>
        internal Double Speed;
        internal Boolean Checked;
        /// <summary>
        /// -1 means no estimate yet, which Files.Time shows as a dash.
        /// </summary>
        internal Int32 Eta = -1;
        internal String Note = "";
    }
    public class Settings
    {
        public Settings()
        {
            // Default target is a Renravex folder inside the user's Downloads; Limit starts at 0
            // and the other booleans start false.
            Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "Renravex");
            Parallel = 2;
            Cookies = "";
            Skip = true;
            StartWithWindows = true;
        }
        public String Folder { get; set; }
        public Int32 Parallel { get; set; }
        public String Cookies { get; set; }
        public Int32 Limit { get; set; }
        public Boolean Skip { get; set; }
        public Boolean NativeTitle { get; set; }
        public String LastVersion { get; set; }
        public DateTime ToolsChecked { get; set; }
        public Boolean StartWithWindows { get; set; }
        public Boolean TrayHintShown { get; set; }
        public String RenewReminded { get; set; }
    }
    public class Data
    {
        /// <summary>
        /// Both members start non-null, so a new Data can be saved and enumerated straight away.
        /// </summary>
        public Data() { Settings = new Settings(); Items = new List<Item>(); }
        public Settings Settings { get; set; }
        public List<Item> Items { get; set; }
    }
    // Everything is saved, download or not — you always have your list.
    internal static class Store
    {
        public static readonly String Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenravexDownloader");
        private static readonly String FileName = Path.Combine(Dir, "downloads.json");
        public static Data Load()
        {
            try
            {
                if (File.Exists(FileName))
                {
                    // MaxJsonLength is raised to Int32.MaxValue so a long download list isn't
                    // rejected by the serializer's default length limit.
                    Data d = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue }
                        .Deserialize<Data>(File.ReadAllText(FileName, Encoding.UTF8));
                    if (d != null)
                    {
                        foreach (Item i in d.Items)
                        {
                            i.Added = i.Added.ToLocalTime(); // stored as UTC
                            if (i.State == State.Active) i.State = State.Paused; // app was closed mid-way
                        }
                        return d;
                    }
                }
            }
            catch (Exception)
            {
                // corrupt file must never block startup — keep it as .bad and start fresh.
                try { File.Copy(FileName, FileName + ".bad", true); } catch { }
            }
            // Reached when the file is missing, deserializes to null, or throws; only then is the
            // old history imported.
            Data empty = new Data();
            ImportOldHistory(empty);
            return empty;
        }
        // Migrate the old one-line history into the new model as finished items.
        private static void ImportOldHistory(Data d)
        {
            // Each line holds a date and a full file path separated by a tab.
            String old = Path.Combine(Dir, "history.tsv");
            if (!File.Exists(old)) return;
            foreach (String line in File.ReadAllLines(old, Encoding.UTF8))
            {
                String[] p = line.Split('\t');
                // Lines without exactly two fields, or whose file has since been deleted, are
                // skipped.
                if (p.Length != 2 || !File.Exists(p[1])) continue;
                DateTime when;
                // If the date does not parse, when stays DateTime.MinValue and the item is still
                // imported.
                DateTime.TryParse(p[0], out when);
                d.Items.Add(new Item
                {
                    Url = "", Title = Path.GetFileName(p[1]), FilePath = p[1],
                    Folder = Path.GetDirectoryName(p[1]), State = State.Done, Percent = 100,
                    Size = new FileInfo(p[1]).Length,
                    Category = Files.CategoryOf(p[1]), Added = when
                });
            }
        }
        public static void Save(Data d)
        {
            Directory.CreateDirectory(Dir);
            String tmp = FileName + ".tmp";
            // Writing to a .tmp file first means a failed write leaves the previous downloads.json
            // untouched.
            File.WriteAllText(tmp, new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue }.Serialize(d), Encoding.UTF8);
            if (File.Exists(FileName)) File.Delete(FileName);
            File.Move(tmp, FileName);
        }
    }
    internal static class Files
    {
        /// <summary>
        /// No extension appears under two categories, so the enumeration order of this table never
        /// changes a result.
        /// </summary>
        private static readonly Dictionary<Category, String[]> Types = new Dictionary<Category, String[]> {
            { Category.Video,    new[] { ".mp4", ".mkv", ".mov", ".avi", ".webm", ".flv", ".m4v" } },
            { Category.Music,    new[] { ".mp3", ".m4a", ".wav", ".flac", ".aac", ".ogg", ".opus" } },
            { Category.Image,    new[] { ".jpg", ".jpeg", ".png", ".gif", ".webp", ".bmp" } },
            { Category.Document, new[] { ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".txt", ".csv" } },
            { Category.Program,  new[] { ".exe", ".msi", ".apk", ".dmg", ".bat", ".cmd" } },
            { Category.Archive,  new[] { ".zip", ".rar", ".7z", ".tar", ".gz", ".iso" } }
        };
        public static Category CategoryOf(String path)
        {
            // A null path becomes an empty extension, which matches no list and yields Other;
            // ".MP4" matches as ".mp4".
            String ext = (Path.GetExtension(path ?? "")).ToLowerInvariant();
            foreach (KeyValuePair<Category, String[]> kv in Types)
                if (kv.Value.Contains(ext)) return kv.Key;
            return Category.Other;
        }
        // A link whose path ends in a known file type is a genuine file URL —
        // downloaded with one plain connection inside the app, like any browser.
        // Site URLs (YouTube, Instagram, TikTok, article pages) still go through
        // the external engine.
        public static Boolean IsDirectLink(String url)
        {
            // Relative or malformed text is never treated as a direct link.
            if (!(Uri.TryCreate(url, UriKind.Absolute, out Uri u)))
                return false;
            String host = u.Host.ToLowerInvariant();
            if (host.EndsWith("youtube.com") || host.EndsWith("youtu.be")
                || host.EndsWith("tiktok.com") || host.EndsWith("instagram.com"))
                return false;  // uses external downloader
            String p = u.AbsolutePath;
            p = p.Substring(p.LastIndexOf('/') + 1);
            Int32 dot = p.LastIndexOf('.');
            if (dot < 0) return false;
            String ext = p.Substring(dot).ToLowerInvariant();
            return Types.Values.Any(v => v.Contains(ext));
        }
        public static String SafeName(String name)
        {
            // Also replaces the separator and wildcard characters explicitly, whatever this
            // platform reports as invalid.
            foreach (Char c in Path.GetInvalidFileNameChars().Concat(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }))
                name = name.Replace(c, '_');
            // Trailing dots and spaces are removed because Windows does not allow them at the end
            // of a name.
            name = name.Trim().TrimEnd('.', ' ');
            // Keeps the last 150 characters so the extension survives; a 200-character name loses
            // its first 50.
            if (name.Length > 150) name = name.Substring(name.Length - 150);
            // A name that is empty after cleaning becomes "download".
            return name.Length == 0 ? "download" : name;
        }
        public static String Unique(String path)
        {
            String folder = Path.GetDirectoryName(path), name = Path.GetFileNameWithoutExtension(path), ext = Path.GetExtension(path);
            Int32 n = 2;
            // A name counts as taken if the file or its .part sibling exists, so "a.mp4" with
            // "a.mp4.part" present becomes "a (2).mp4", then "a (3).mp4", and so on.
            while (File.Exists(path) || File.Exists(path + ".part"))
            {
                path = Path.Combine(folder, name + " (" + n + ")" + ext);
                n++;
            }
            return path;
        }
        public static String Size(Int64 bytes)
        {
            // Zero, negative or unknown sizes show a dash.
            if (bytes <= 0) return "—";
            // Below 1 MB the value is whole KB, so 3000 bytes gives "3 KB"; 5,500,000 bytes gives
            // "5.2 MB"; GB values show two decimals.
            if (bytes < 1024L * 1024) return (bytes / 1024.0).ToString("0") + " KB";
            if (bytes < 1024L * 1024 * 1024) return (bytes / (1024.0 * 1024)).ToString("0.0") + " MB";
            return (bytes / (1024.0 * 1024 * 1024)).ToString("0.00") + " GB";
        }
        public static String Time(Int32 seconds)
        {
            // Negative means unknown, which matches the -1 default of Item.Eta.
            if (seconds < 0) return "—";
            if (seconds < 60) return seconds + L.T(" វិ.", " s");
            if (seconds < 3600) return (seconds / 60) + L.T(" ន. ", " m ") + (seconds % 60) + L.T(" វិ.", " s");
            // From one hour up, seconds are dropped: 3725 s shows as 1 hour and 2 minutes, with
            // the unit suffixes taken from L.T.
            return (seconds / 3600) + L.T(" ម៉. ", " h ") + ((seconds % 3600) / 60) + L.T(" ន.", " m");
        }
    }
    //  ════════════════ ENGINE ════════════════
    internal class Options { public String Folder, Quality, Cookies; public Boolean Playlist, Skip, Force, Photos; public Int32 Limit; }
    /// <summary>
    /// Heights starts empty so callers can add to it without a null check.
    /// </summary>
    internal class MediaInfo { public String Title; public Int32 Count; public List<Int32> Heights = new List<Int32>(); }
}
