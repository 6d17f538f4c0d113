/*
 * Runs one download at a time in two ways, and draws the sidebar that filters the download list.
 * The first way starts a command built by Engine.Command and reads marker lines from its output.
 * The second streams an HTTP response into a .part file and renames the file once it is complete.
 * Both write progress into the shared Item and end by calling the finished callback through the ui
 * delegate. Sidebar paints filter rows with item counts, a sliding promo card and a disk meter,
 * and raises Changed when the user clicks a row.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Mime;
using System.Threading;
using System.Windows.Forms;

namespace Renravex {
/// <summary>
/// Each path out of Tool and Http ends in exactly one Done call, so finished fires once for each
/// Start. Stop may be called from another thread.
/// </summary>
class Runner
{
    public readonly Item Item;
    private readonly Settings settings;
    private readonly Action<Action> ui;
    private readonly Action<string> log;
    private readonly Action<Runner, bool> finished;
    /// <summary>
    /// Volatile because Stop sets it on one thread while the HTTP worker loop polls it on another.
    /// </summary>
    private volatile bool stopped;
    public Action<Item> Child;
    /// <summary>
    /// Becomes true once the run is seen to hold several entries: a count above 1, a playlist
    /// title, or a gallery file. After that, each file becomes a child item, and progress is
    /// averaged over all entries.
    /// </summary>
    private bool many;
    private string lastTitle, lastUrl;
    /// <summary>
    /// Both fields are published here so that Stop can cancel the work. Stop copies each one into a
    /// local before using it.
    /// </summary>
    private Process process;
    private HttpWebRequest request;

    public Runner(Item item, Settings settings, Action<Action> ui, Action<string> log, Action<Runner, bool> finished)
    {
        Item = item; this.settings = settings; this.ui = ui; this.log = log; this.finished = finished;
    }

    public bool Stopped { get { return stopped; } }

    public void Start()
    {
        // Clears the last run's error and progress before work begins. An Eta of -1 means the
        // remaining time is unknown.
        Item.State = State.Active; Item.Error = null; Item.Speed = 0; Item.Eta = -1; Item.Note = "";
        if (Item.Direct) new Thread(Http) { IsBackground = true }.Start();
        else Tool();
    }

    public void Stop()
    {
        // The flag is set before the abort. That way the exception the aborted request throws is
        // treated as cancellation at the catch in Http, not as an error.
        stopped = true;
        HttpWebRequest r = request;
        if (r != null) r.Abort();
        Process p = process;
        // taskkill /T /F force-ends the whole process tree under the tool, not just the tool
        // process itself.
        if (p != null) try { if (!p.HasExited) Process.Start(new ProcessStartInfo("taskkill", "/T /F /PID " + p.Id) { CreateNoWindow = true, UseShellExecute = false });
                } catch (Exception e) { log(e.Message); }
    }

    private void Done(bool ok)
    {
        ui(delegate { finished(this, ok); });
    }

    private void Tool()
    {
        try
        {
            Options o = new Options()
            {
                Folder = Item.Folder, Quality = Item.Quality ?? "1080", Playlist = Item.Playlist, Force = Item.Force,
                Cookies = settings.Cookies ?? "", Limit = settings.Limit, Skip = settings.Skip, Photos = Item.Photos
            };
            Process p = new Process();
            p.StartInfo = Engine.Command(Item.Url, o);
            // One handler serves both stdout and stderr. Each line is posted through ui, so Line
            // and its changes to Item run there rather than on the reader threads.
            DataReceivedEventHandler h = delegate(object s, DataReceivedEventArgs e)
            {
                if (e.Data != null) ui(delegate { Line(e.Data); });
            };
            p.OutputDataReceived += h;
            p.ErrorDataReceived += h;
            p.Start();
            // Assigned only after Start succeeds. A Stop that came earlier had no process to kill,
            // so it is repeated here.
            process = p;
            if (stopped) Stop();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            new Thread(delegate()
            {
                p.WaitForExit();
                // Success depends only on exit code 0. A tool killed by Stop exits with another
                // code and is reported as not ok.
                bool ok = p.ExitCode == 0;
                process = null;
                p.Dispose();
                Done(ok);
            }) { IsBackground = true }.Start();
        }
        catch (Exception e)
        {
            log(e.Message);
            Item.Error = e.Message;
            Done(false);
        }
    }

    private static double Number(string s)
    {
        double v;
        // Returns -1 for empty, "NA" or unparsable fields, so callers treat any negative value as
        // unknown.
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : -1;
    }

    private void Line(string s)
    {
        if (s.StartsWith("@@P "))
        {
            // The fields are, in order: done|total|speed|eta|index|count.
            string[] p = s.Substring(4).Split('|');
            if (p.Length < 6) return;
            double done = Number(p[0]), total = Number(p[1]), now = Number(p[4]), count = Number(p[5]);
            if (count > 1) many = true;
            // Example: done 25 and total 200 gives 12.
            int cur = total > 0 && done >= 0 ? (int)Math.Min(100, done * 100 / total) : 0;
            // Entries before the current one count as 100 each. Example: entry 3 of 4 at 50% gives
            // ((3-1)*100+50)/4 = 62.
            if (many && count > 0 && now > 0) Item.Percent = (int)Math.Min(100, ((now - 1) * 100 + cur) / count);
            else { Item.Percent = cur; if (total > 0) Item.Size = (long)total; }
            Item.Speed = Math.Max(0, Number(p[2]));
            // An unknown eta parses as -1 and stays -1.
            Item.Eta = (int)Number(p[3]);
            // The "[index/count]" prefix appears only when both fields are non-empty.
            Item.Note = p[4] != "" && p[5] != "" ? "[" + p[4] + "/" + p[5] + "] " : "";
        }
        else
        {
            log(s);
            // Error lines are recorded but do not end the run. Success is still decided by the
            // exit code.
            if (s.StartsWith("ERROR") || s.Contains("[error]")) Item.Error = s;
            else if (s.StartsWith("@@L "))
            {
                string t = s.Substring(4).Trim();
                // A real playlist title ("NA" counts as missing) switches the run to many-entry
                // mode.
                if (t != "" && t != "NA") { many = true; Item.Title = t + (Item.Photos ? L.T("  ·  រូបភាព", "  ·  photos") : ""); }
            }
            else if (s.StartsWith("@@T ")) { lastTitle = s.Substring(4); if (!many) Item.Title = lastTitle; }
            else if (s.StartsWith("@@U ")) lastUrl = s.Substring(4).Trim();
            else if (s.StartsWith("@@F "))
            {
                // In many-entry mode each finished file becomes its own child item. Otherwise the
                // file belongs to the item itself.
                if (many) AddChild(s.Substring(4), lastTitle, lastUrl);
                else SetFile(s.Substring(4));
            }
            else if (Engine.IsGallery(Item) && s.Length > 3 && !s.StartsWith("#") && File.Exists(s.Trim()))
            {
                many = true;
                string p = s.Trim();
                Item.Title = Path.GetFileName(Path.GetDirectoryName(p)) + (Item.Photos ? L.T("  ·  រូបភាព", "  ·  photos") : "");
                // Item.Count is still the old value here, so Count+1 is the 1-based number of the
                // file being added.
                Item.Note = "[" + (Item.Count + 1) + "] ";
                AddChild(p, null, null);
            }
        }
    }

    /// <summary>
    /// Builds a finished child item and adds its file count and size to the parent. If the URL is
    /// missing or "NA", the parent's URL is used; if the title is missing, the file name is.
    /// </summary>
    private void AddChild(string path, string title, string url)
    {
        path = path.Trim();
        Item f = new Item()
        {
            Parent = Item.Id, Url = string.IsNullOrEmpty(url) || url == "NA" ? Item.Url : url,
            Title = string.IsNullOrEmpty(title) ? Path.GetFileNameWithoutExtension(path) : title,
            FilePath = path, Folder = Path.GetDirectoryName(path), Quality = Item.Quality,
            State = State.Done, Percent = 100, Added = DateTime.Now, Category = Files.CategoryOf(path)
        };
        if (File.Exists(path)) f.Size = new FileInfo(path).Length;
        Item.Count++;
        Item.Size += f.Size;
        // The parent's category follows the latest child's, except when the parent's category is
        // All, which never changes.
        if (Item.Category != Category.All) Item.Category = f.Category;
        if (Child != null) Child(f);
    }

    private void SetFile(string path)
    {
        Item.FilePath = path;
        Item.Category = Files.CategoryOf(path);
        if (File.Exists(path)) Item.Size = new FileInfo(path).Length;
    }

    // Plain HTTP(S) download with a .part file, so the file only gets its real name once it is complete.
    private void Http()
    {
        try
        {
            Directory.CreateDirectory(Item.Folder);
            // The length of an existing .part file is where a resumed download picks up; with no
            // .part file the download starts from 0.
            long have = Item.PartPath != null && File.Exists(Item.PartPath) ? new FileInfo(Item.PartPath).Length : 0;
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(Item.Url);
            r.UserAgent = "Mozilla/5.0 ZennoVex/2.0";
            r.Timeout = 30000;
            r.ReadWriteTimeout = 60000;
            // Asks only for the bytes from the existing length to the end of the file.
            if (have > 0) r.AddRange(have);
            if (!string.IsNullOrEmpty(Item.Cookie)) r.Headers["Cookie"] = Item.Cookie;
            if (!string.IsNullOrEmpty(Item.Referer)) r.Referer = Item.Referer;
            request = r;
            // Covers a Stop that came before request was assigned; in that case Abort was never
            // called.
            if (stopped) { Done(false); return; }

            using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
            {
                bool resume = resp.StatusCode == HttpStatusCode.PartialContent;
                // A server that ignores Range replies 200 with the whole body. The byte count is
                // then reset and the .part file recreated.
                if (!resume) have = 0;
                // A name is chosen only on the first attempt, so a resume writes to the same .part
                // file. The name comes first from the URL path, then from a title that contains a
                // dot, then from Content-Disposition. A badly formed Content-Disposition header is
                // ignored.
                if (Item.PartPath == null)
                {
                    string name = Path.GetFileName(Uri.UnescapeDataString(resp.ResponseUri.AbsolutePath));
                    if (!string.IsNullOrEmpty(Item.Title) && Item.Title != Item.Url && Item.Title.Contains(".")) name = Item.Title;
                    string cd = resp.Headers["Content-Disposition"];
                    if (cd != null) try { ContentDisposition disposition = new ContentDisposition(cd); if (!string.IsNullOrEmpty(disposition.FileName)) name = disposition.FileName; } catch (FormatException) { }
                    string path = Files.Unique(Path.Combine(Item.Folder, Files.SafeName(name)));
                    Item.FilePath = path;
                    Item.PartPath = path + ".part";
                    Item.Title = Path.GetFileName(path);
                    Item.Category = Files.CategoryOf(path);
                }
                // A 206 response's ContentLength counts only the remaining bytes. Example: 4000
                // bytes held plus 6000 remaining gives 10000. A total of 0 means the size is
                // unknown.
                long total = resp.ContentLength > 0 ? resp.ContentLength + have : 0;
                Item.Size = total;

                using (Stream src = resp.GetResponseStream())
                using (FileStream outfile = new FileStream(Item.PartPath, resume ? FileMode.Append : FileMode.Create))
                {
                    byte[] buf = new byte[65536];
                    Stopwatch sw = Stopwatch.StartNew();
                    long mark = have;
                    int n;
                    while (!stopped && (n = src.Read(buf, 0, buf.Length)) > 0)
                    {
                        outfile.Write(buf, 0, n);
                        have += n;
                        // Speed is sampled about every 500 ms as bytes since the last mark divided
                        // by the elapsed time. Example: 1,048,576 bytes in 512 ms gives 2,048,000
                        // bytes per second.
                        if (sw.ElapsedMilliseconds >= 500)
                        {
                            Item.Speed = (have - mark) * 1000.0 / sw.ElapsedMilliseconds;
                            mark = have;
                            sw.Restart();
                            if (total > 0)
                            {
                                Item.Percent = (int)(have * 100 / total);
                                // Eta is the remaining bytes divided by the current speed, in
                                // seconds.
                                if (Item.Speed > 0) Item.Eta = (int)((total - have) / Item.Speed);
                            }
                        }
                    }
                }
                // A stopped download keeps its .part file and PartPath, so the next Start resumes
                // from there.
                if (stopped) { Done(false); return; }
                // A short read with a known total counts as a failure, and the .part file is kept
                // for a later resume.
                if (total > 0 && have < total) throw new IOException("Connection closed early");

                // Removes the 5-character ".part" suffix to get the final name.
                Item.FilePath = Item.PartPath.Substring(0, Item.PartPath.Length - 5);
                if (File.Exists(Item.FilePath)) Item.FilePath = Files.Unique(Item.FilePath);
                File.Move(Item.PartPath, Item.FilePath);
                Item.PartPath = null;
                Item.Size = have;
                Done(true);
            }
        }
        catch (Exception e)
        {
            // Errors after Stop come from the abort and are not recorded.
            if (!stopped) { Item.Error = e.Message; log(Item.Url + " : " + e.Message); }
            Done(false);
        }
    }
}

/// <summary>
/// Row index i matches Names[i], Icons[i] and the filter number passed to Match. Selected holds the
/// index of the chosen filter.
/// </summary>
class Sidebar : Painted
{
    public static readonly string[] Names = { L.T("ទាំងអស់", "All"), L.T("វីដេអូ", "Video"), L.T("តន្ត្រី", "Music"),
        L.T("រូបភាព", "Images"), L.T("ឯកសារ", "Documents"), L.T("កម្មវិធី", "Programs"), "ZIP / RAR",
        L.T("មិនទាន់ចប់", "Unfinished"), L.T("ចប់រួច", "Finished"), L.T("សេវាកម្ម Renravex", "Renravex services") };
    private static readonly string[] Icons = { "all", "video", "music", "image", "document", "program", "archive", "clock", "done", "spark" };
    public const int Services = 9;
    /// <summary>
    /// The rotate timer starts a slide every 6 s. The step timer then moves anim forward by 0.06
    /// every 15 ms, about 17 ticks per slide.
    /// </summary>
    private readonly System.Windows.Forms.Timer rotate = new System.Windows.Forms.Timer { Interval = 6000 };
    private readonly System.Windows.Forms.Timer step = new System.Windows.Forms.Timer { Interval = 15 };
    /// <summary>
    /// anim is -1 when no slide is running and goes from 0 up to 1 during a slide.
    /// </summary>
    private float anim = -1;
    private int slide, next;
    private bool overCard;
    private Rectangle card;
    private int hover = -1;
    public int Selected;
    public Func<IEnumerable<Item>> Items;
    public Func<string> Folder;

    public Sidebar()
    {
        BackColor = Theme.Panel;
        rotate.Tick += delegate
        {
            List<PromoItem> list = new List<PromoItem>(Promos.ForSidebar);
            // Does not rotate with fewer than two cards, while the pointer is over the card,
            // during a running slide, or before the card has been drawn.
            if (list.Count < 2 || overCard || anim >= 0 || card.IsEmpty) return;
            next = (slide + 1) % list.Count;
            anim = 0;
            step.Start();
        };
        step.Tick += delegate
        {
            anim += 0.06f;
            // At the end of the slide the incoming card becomes the current one.
            if (anim >= 1) { anim = -1; slide = next; step.Stop(); }
            Invalidate(card);
        };
        rotate.Start();
        Promos.Changed += delegate { slide = 0; anim = -1; Invalidate(); };
    }

    public event Action Changed;

    public static bool Match(int filter, Item i)
    {
        // Filter 0 shows everything, 7 shows unfinished items, 8 shows finished ones, and filters
        // 1 to 6 map to the categories listed below.
        if (filter == 0) return true;
        if (filter == 7) return i.State != State.Done;
        if (filter == 8) return i.State == State.Done;
        if (filter == Services) return false; // services are not stored as downloads at all
        Category[] categories = { Category.Video, Category.Music, Category.Image, Category.Document,
            Category.Program, Category.Archive };
        return i.Category == categories[filter - 1];
    }

    private Rectangle Row(int i)
    {
        // The dividers sit above each group, so their height has to be counted here too
        // or the rows land on top of one another.
        int top = 80 + i * 34 + (i >= 7 ? 14 : 0) + (i >= 9 ? 14 : 0);
        return new Rectangle(Px(10), Px(top), Width - Px(20), Px(32));
    }

    private int At(Point p)
    {
        for (int i = 0; i < Names.Length; i++) if (Row(i).Contains(p)) return i;
        return -1;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        int h = At(e.Location);
        if (h != hover) { hover = h; Invalidate(); }
        bool over = !card.IsEmpty && card.Contains(e.Location);
        if (over != overCard) { overCard = over; Invalidate(card); }
        Cursor = h >= 0 || over ? Cursors.Hand : Cursors.Default;
    }

    protected override void OnMouseLeave(EventArgs e) { hover = -1; overCard = false; Invalidate(); }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (!card.IsEmpty && card.Contains(e.Location))
        {
            List<PromoItem> list = new List<PromoItem>(Promos.ForSidebar);
            // The index is clamped because the promo list may have shrunk since slide was last
            // set.
            if (list.Count > 0) list[Math.Min(slide, list.Count - 1)].Open();
            return;
        }
        int i = At(e.Location);
        if (i < 0) return;
        Selected = i;
        Invalidate();
        if (Changed != null) Changed();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        // Takes one snapshot of the items for the whole paint.
        List<Item> items = Items == null ? new List<Item>() : new List<Item>(Items());
        using (Font f = Theme.Font(9.5f))
        using (Font small = Theme.Font(8f))
        {
            for (int i = 0; i < Names.Length; i++)
            {
                Rectangle r = Row(i);
                if (i == Selected) Theme.FillRound(g, Theme.Green, r, Px(8));
                else if (i == hover) Theme.FillRound(g, Theme.Raised, r, Px(8));

                // Category rows 1 to 6 are indented under All.
                int indent = i >= 1 && i <= 6 ? Px(14) : 0;
                Theme.Icon(g, Icons[i], r.X + Px(10) + indent, r.Y + Px(8), Px(16), i == Selected ? Color.White : Theme.Muted);
                Theme.Text(g, Names[i], f, new Rectangle(r.X + Px(34) + indent, r.Y, r.Width - Px(70) - indent, r.Height), Theme.Ink);
                // Services are not downloads, so they never show a count.
                int n = i == Services ? 0 : System.Linq.Enumerable.Count(items, x => x.Count == 0 && Match(i, x));
                if (n > 0)
                    Theme.Text(g, n.ToString(), small, new Rectangle(r.Right - Px(42), r.Y, Px(34), r.Height),
                        i == Selected ? Color.White : Theme.Muted, TextFormatFlags.Right);
            }

            // Promotional cards, rotating one after another.
            int top = Height - Px(96);
            // Reset on every paint, so hover and click tests use only the card that was actually
            // drawn.
            card = Rectangle.Empty;
            List<PromoItem> promos = new List<PromoItem>(Promos.ForSidebar);
            // The free-space meter below is dropped rather than overlapped if the window is
            // too short for both.
            int min = Row(Services).Bottom + Px(10);
            int h = Px(118);
            // With room for both, the card sits above the meter. With room for one, the card moves
            // to the bottom and top = -1 hides the meter. With room for neither, no card is drawn.
            bool fits = top - Px(10) - h > min;
            bool below = !fits && Height - Px(10) - h > min;
            Rectangle area = new Rectangle(Px(10), fits ? top - Px(10) - h : Height - Px(10) - h, Width - Px(20), h);
            if (below) top = -1;
            if (promos.Count > 0)
            {
                if (fits || below)
                {
                    card = area;
                    if (slide >= promos.Count) slide = 0;
                    GraphicsState state = g.Save();
                    g.SetClip(area);
                    if (anim >= 0 && next < promos.Count)
                    {
                        // Cubic ease-out. Example: anim 0.5 gives 1-0.125 = 0.875 of the width.
                        float ease = 1 - (float)Math.Pow(1 - anim, 3);
                        int shift = (int)(area.Width * ease);
                        PromoCard.Draw(g, promos[slide],
                            new Rectangle(area.X - shift, area.Y, area.Width, area.Height), S, false, false);
                        // The incoming card starts one width plus a gap to the right, and both
                        // cards slide left together.
                        PromoCard.Draw(g, promos[next],
                            new Rectangle(area.X - shift + area.Width + Px(10), area.Y, area.Width, area.Height), S, false, false);
                    }
                    else PromoCard.Draw(g, promos[slide], area, S, overCard, false);
                    g.Restore(state);

                    using (Font badge = Theme.Font(7f, FontStyle.Bold))
                    {
                        // During a slide the badge already shows the incoming card's 1-based
                        // number.
                        string dots = ((anim >= 0 ? next : slide) + 1) + " / " + promos.Count;
                        int bw = TextRenderer.MeasureText(g, dots, badge, Size.Empty, TextFormatFlags.SingleLine).Width + Px(8);
                        Rectangle br = new Rectangle(area.Right - Px(10) - bw, area.Y + Px(10), bw, Px(18));
                        Theme.FillRound(g, Color.FromArgb(70, 0, 0, 0), br, br.Height / 2f);
                        TextRenderer.DrawText(g, dots, badge, br, Color.White,
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                    }
                }
            }

            // Any failure, such as a bad folder path or a drive that is not ready, just skips the
            // meter.
            if (top > Row(Services).Bottom + Px(8) && Folder != null) try
            {
                DriveInfo drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(Folder())));
                // Example: 500 GB in total with 125 GB free gives 75. The bar is flagged at 90 or
                // more.
                int used = (int)((drive.TotalSize - drive.AvailableFreeSpace) * 100 / drive.TotalSize);
                Rectangle box = new Rectangle(Px(10), top, Width - Px(20), Px(84));
                Theme.FillRound(g, Theme.Raised, box, Px(10));
                Theme.Text(g, L.T("ទំហំ Disk  ", "Disk  ") + drive.Name, f, new Rectangle(box.X + Px(12), box.Y + Px(6), box.Width - Px(24), Px(24)), Theme.Ink);
                Theme.Progress(g, new RectangleF(box.X + Px(12), box.Y + Px(38), box.Width - Px(24), Px(8)), used, used >= 90);
                Theme.Text(g, L.T("នៅសល់ ", "Free ") + Files.Size(drive.AvailableFreeSpace), small, new Rectangle(box.X + Px(12), box.Y + Px(52), box.Width - Px(24), Px(22)), Theme.Muted);
            }
            catch (Exception) { }
        }
    }
}

}
