/*
 * Runs the main window of a tray-resident download manager: it keeps the persisted item list,
 * starts queued items as Runner workers up to a parallel limit, and reacts as they finish. Links
 * come in through the add dialog, the clipboard, drag-and-drop, the tray menu and messages from
 * the browser bridge, and all of them end in data.Items followed by Pump. Worker threads for
 * probing, tool setup, licence and update checks never touch controls; they hand results back
 * through Ui, which posts to the UI thread. State changes go through Changed, which marks the data
 * dirty and rebuilds the view, and Tick saves dirty data every few seconds and on close. Main
 * enforces a single instance with a named mutex and a valid licence before the form is created.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Renravex {
    /// <summary>
    /// Owns all UI state; every field below is read and written only on the UI thread, except the
    /// log buffer, which is guarded by a lock.
    /// </summary>
    class MainForm : Form {
        /// <summary>
        /// Loaded once when the form is constructed; the same object is mutated in place and
        /// written back by Save.
        /// </summary>
        readonly Data data = Store.Load();
        /// <summary>
        /// Workers currently downloading; its Count is compared with Settings.Parallel in Pump and
        /// must shrink in Finished, or slots are never freed.
        /// </summary>
        readonly List<Runner> running = new List<Runner>();
        /// <summary>
        /// Shared with background threads through Log and ShowLog, so every access takes a lock on
        /// this instance.
        /// </summary>
        readonly StringBuilder log = new StringBuilder();
        /// <summary>
        /// Half-second heartbeat driving Tick: schedule checks, repaints, the speed label and
        /// periodic saves.
        /// </summary>
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 500 };
        /// <summary>
        /// 21,600,000 ms is six hours between repeated licence checks.
        /// </summary>
        readonly System.Windows.Forms.Timer licenseTimer = new System.Windows.Forms.Timer { Interval = 21600000 };
        Sidebar side;
        Table table;
        TitleBar title;
        Header header;
        ServicesView services;
        FlowLayoutPanel tools;
        /// <summary>
        /// True only when the custom borderless frame is active, which switches on the
        /// window-message and sizing overrides below.
        /// </summary>
        bool custom;
        TextBox search;
        Label status, speed;
        /// <summary>
        /// When set, Pump refuses to start anything until Tick sees the time pass and clears it.
        /// </summary>
        DateTime? scheduled;
        /// <summary>
        /// settingUp and closing block Pump; dirty means data needs saving; listChanged lets a
        /// worker callback request a view rebuild on the next tick without calling Apply itself.
        /// </summary>
        bool settingUp, dirty, closing, listChanged;
        /// <summary>
        /// Counts heartbeats so slower jobs run on multiples: every 4th tick is 2 s, every 6th is 3
        /// s.
        /// </summary>
        int ticks;
        /// <summary>
        /// ready and started make Ready and Startup run once each, even though both the Load/Shown
        /// events and the hidden-start path call them.
        /// </summary>
        bool ready, started;
        /// <summary>
        /// Guards so a second licence or update check is not started while one is still in flight.
        /// </summary>
        bool checking, updating;
        /// <summary>
        /// Set by Main for the tray launch; consumed by the first SetVisibleCore call.
        /// </summary>
        public bool StartHidden;
        Settings Settings { get { return data.Settings; } }

        /// <summary>
        /// One-time window preparation, called from Load or, when started hidden, from Startup
        /// because Load may not fire.
        /// </summary>
        void Ready() {
            if (ready) return;
            ready = true;
            // The cookie migration runs before the settings check so that a setting still pointing
            // at the old file is moved to the new one and saved on the next tick.
            InstaLogin.Migrate();
            if (Settings.Cookies == InstaLogin.OldCookieFile) {
                Settings.Cookies = InstaLogin.CookieFile;
                dirty = true;
            }
            // Clamps a window bigger than the monitor's working area and pulls it back to the
            // area's edge.
            var wa = Screen.FromControl(this).WorkingArea;
            if (Width > wa.Width) { Width = wa.Width; Left = wa.Left; }
            if (Height > wa.Height) { Height = wa.Height; Top = wa.Top; }
            // The minimum size scales with the sidebar: at 224 pixels wide it is 1008 by 560,
            // unless the window itself is already smaller.
            MinimumSize = new Size(Math.Min(Width, side.Width * 9 / 2), Math.Min(Height, side.Width * 5 / 2));
            Apply();
        }

        /// <summary>
        /// Starts the services after the window exists, in order: promos, licence and update
        /// checks, browser host registration, then the bridge listener, and finally either tool
        /// setup or the first Pump.
        /// </summary>
        void Startup() {
            Ready();
            if (started) return;
            started = true;
            // The promo callback may come from another thread, so it is posted with BeginInvoke; a
            // failure after the form is gone is ignored.
            Promos.Start(a => { try { BeginInvoke(a); } catch (Exception) { } });
            CheckLicense();
            CheckUpdate(false);
            NativeHost.Register();
            NativeHost.AutoStart(Settings.StartWithWindows);
            // Bridge messages arrive off the UI thread and are routed through Ui before
            // FromBrowser touches any control.
            Bridge.Listen(msg => Ui(() => FromBrowser(msg)));
            // With no tools, a full setup runs with warnings; a new app version or a tool check
            // older than 24 hours triggers a quiet update; otherwise queued items start at once.
            // Setup itself calls Pump when it finishes.
            if (!Engine.Ready()) RunSetup(false, false);
            else if (Settings.LastVersion != AppVersion.Text || (DateTime.Now - Settings.ToolsChecked).TotalHours >= 24) RunSetup(true, true);
            else Pump();
        }

        /// <summary>
        /// For a tray launch the first show request is turned into a hide, so Application.Run never
        /// displays the window.
        /// </summary>
        protected override void SetVisibleCore(bool value) {
            if (StartHidden) {
                StartHidden = false;
                // The handle is forced into existence because BeginInvoke and Ui both need it, and
                // a hidden form would not otherwise create one.
                if (!IsHandleCreated) CreateHandle();
                value = false;
                // Shown never fires for a hidden form, so Startup is queued here instead.
                BeginInvoke((Action)Startup);
            }
            base.SetVisibleCore(value);
        }

        NotifyIcon tray;
        bool exiting;

        /// <summary>
        /// Builds the notification-area icon, whose left click and menu bring the hidden window
        /// back.
        /// </summary>
        void MakeTray() {
            var menu = new DarkMenu();
            menu.Add(L.T("បើក Renravex", "Open Renravex"), ShowWindow);
            menu.Add(L.T("ដាក់ Link ថ្មី", "Add link"), () => { ShowWindow(); AddLinks(ClipboardLinks()); });
            menu.Line();
            menu.Add(L.T("ចាកចេញ", "Exit"), ExitApp);
            tray = new NotifyIcon { Icon = Icon, Text = "ZennoVex", ContextMenuStrip = menu, Visible = true };
            tray.MouseClick += (s, e) => {
                if (e.Button == MouseButtons.Left) ShowWindow();
            };
            // Hides and disposes the icon with the form so it does not linger in the tray after
            // exit.
            Disposed += (s2, e2) => { tray.Visible = false; tray.Dispose(); };
        }

        void ShowWindow() {
            if (!Visible) Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            BringToFront();
        }

        /// <summary>
        /// Sets exiting so OnClose really closes instead of hiding to the tray; the window is shown
        /// first because running downloads make OnClose ask a question.
        /// </summary>
        void ExitApp() {
            if (running.Count > 0) ShowWindow();
            exiting = true;
            Close();
            // If the close was cancelled at the prompt, the form is still alive and the flag is
            // reset so the next window close hides to the tray again.
            if (!IsDisposed) exiting = false;
        }

        /// <summary>
        /// Handles one bridge message: file messages become a queued direct item at once, other
        /// http or https links open the add dialog, and show, ping and logins are control messages.
        /// </summary>
        void FromBrowser(Dictionary<string, object> m) {
            // Missing or null keys read as an empty string, so every later comparison works on a
            // non-null value.
            Func<string, string> S = k => m.ContainsKey(k) && m[k] != null ? Convert.ToString(m[k]) : "";
            string type = S("type"), url = S("url");
            // Only content-carrying messages report the extension version, so pings and login
            // notices never trigger the out-of-date warning.
            if (type == "media" || type == "file" || type == "link") CheckExtension(S("ext"));
            if (type == "show") { ShowWindow(); return; }
            if (type == "ping") return;
            if (type == "logins") {
                // A login push points the cookie setting at the app's own cookie file when it is
                // empty or a relative path; a user-chosen absolute path is left alone and no
                // status is shown.
                if (string.IsNullOrEmpty(Settings.Cookies) || !Path.IsPathRooted(Settings.Cookies)) {
                    Settings.Cookies = InstaLogin.CookieFile;
                    Changed();
                }
                if (Settings.Cookies == InstaLogin.CookieFile) status.Text = L.T("បានទទួល Login ពី Browser៖ ", "Login received from the browser: ") + S("sites");
                return;
            }
            // Anything that is not http or https is dropped silently, which also drops messages
            // with no url at all.
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return;
            if (type == "file") {
                // The browser's suggested name is reduced to its file-name part and sanitised;
                // when that leaves nothing, the URL serves as the title and its path decides the
                // category.
                string name = Path.GetFileName(S("filename"));
                if (name != "") name = Files.SafeName(name);
                Item i = new Item {
                    Url = url, Title = name != "" ? name : url, Direct = true,
                    Folder = Settings.Folder, Added = DateTime.Now, State = State.Queued,
                    Referer = S("referrer"), Cookie = S("cookies"),
                    Category = Files.CategoryOf(name != "" ? name : new Uri(url).AbsolutePath)
                };
                data.Items.Add(i);
                // Selecting sidebar entry 0 makes sure the new item is visible in the list.
                side.Selected = 0;
                Changed();
                Pump();
                ShowWindow();
                status.Text = L.T("បានទទួលពី Browser៖ ", "From the browser: ") + i.Title;
            } else {
                ShowWindow();
                AddLinks(url);
            }
        }

        /// <summary>
        /// Adds one toolbar pill sized to its text at 36 pixels high; gap becomes the left margin,
        /// so the queue button sits 10 pixels apart from the others.
        /// </summary>
        void Tool(Control parent, string glyph, string text, Action click, int gap = 0) {
            var button = new Pill { Text = text, Glyph = glyph, Font = Theme.Font(9.5f),
                Margin = new Padding(gap, 0, 6, 0) };
            button.Size = new Size(button.Measure(), 36);
            button.Click += (s, e) => click();
            parent.Controls.Add(button);
        }

        bool extensionWarned;

        public MainForm() {
            SuspendLayout();
            Text = "ZennoVex";
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            Font = Theme.Font(9.5f);
            BackColor = Theme.Back;
            ForeColor = Theme.Ink;
            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(1200, 700);
            StartPosition = FormStartPosition.CenterScreen;
            KeyPreview = true;
            AllowDrop = true;
            // The custom frame needs both the setting and Native.Windows, while Chrome.Custom
            // follows the setting alone.
            custom = !Settings.NativeTitle && Native.Windows;
            Chrome.Custom = !Settings.NativeTitle;

            // Docked controls are laid out in reverse order of adding, so the ones added last take
            // the outer edges first: the status strip and header claim their strips before table
            // and services fill the rest.
            table = new Table { Dock = DockStyle.Fill };
            var sb = new StatusStrip2 { Dock = DockStyle.Bottom, Height = 32 };
            header = new Header { Dock = DockStyle.Top, Height = 64 };

            var main = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Back };
            services = new ServicesView { Dock = DockStyle.Fill, Visible = false };
            main.Controls.Add(table);
            main.Controls.Add(services);
            main.Controls.Add(header);
            main.Controls.Add(sb);

            // This environment variable draws the window buttons even on the native frame.
            bool preview = Environment.GetEnvironmentVariable("RENRAVEX_PREVIEW_CHROME") != null;
            title = new TitleBar { Dock = DockStyle.Top, Height = 46,
                WindowButtons = custom || preview, Maximized = () => WindowState == FormWindowState.Maximized };
            side = new Sidebar { Dock = DockStyle.Left, Width = 224,
                Items = () => data.Items, Folder = () => Settings.Folder };
            // Title is added last so it spans the full width above both the sidebar and the main
            // panel.
            Controls.Add(main);
            Controls.Add(side);
            Controls.Add(title);

            status = new Label { Text = L.T("រួចរាល់", "Ready"), ForeColor = Theme.Muted, BackColor = Theme.Panel,
                AutoEllipsis = true, UseMnemonic = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(14, 0, 0, 0) };
            speed = new Label { TextAlign = ContentAlignment.MiddleRight, ForeColor = Theme.Mint, BackColor = Theme.Panel,
                Dock = DockStyle.Right, Width = 300, Padding = new Padding(0, 0, 8, 0) };
            var version = new Label { Text = "v" + AppVersion.Text, TextAlign = ContentAlignment.MiddleRight,
                ForeColor = Theme.Muted, BackColor = Theme.Panel, Dock = DockStyle.Right, Width = 70,
                Padding = new Padding(0, 0, 14, 0) };
            sb.Controls.Add(status);
            sb.Controls.Add(speed);
            sb.Controls.Add(version);

            // The add button is anchored left and right so it stretches with the sidebar.
            var add = new Pill { Text = L.T("ដាក់ Link ថ្មី", "Add link"), Glyph = "add", Primary = true, BackColor = Theme.Panel,
                Font = Theme.Font(10.5f, FontStyle.Bold),
                Bounds = new Rectangle(12, 14, 200, 46), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            add.Click += (s, e) => AddLinks(ClipboardLinks());
            side.Controls.Add(add);

            tools = new FlowLayoutPanel { Anchor = AnchorStyles.Top | AnchorStyles.Right, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
                BackColor = Theme.Back, Padding = new Padding(0), Margin = new Padding(0) };
            Tool(tools, "play", L.T("បន្ត", "Resume"), () => Resume(Chosen()));
            Tool(tools, "stop", L.T("ផ្អាក", "Pause"), () => Pause(Chosen()));
            Tool(tools, "stopall", L.T("ផ្អាកទាំងអស់", "Pause all"), () => Pause(data.Items.ToList()));
            Tool(tools, "delete", L.T("លុប", "Delete"), () => Delete(Chosen()));
            Tool(tools, "queue", L.T("ជួរ", "Queue"), QueueMenu, 10);
            Tool(tools, "clock", L.T("ម៉ោង", "Schedule"), Schedule);
            header.Controls.Add(tools);

            // Right-aligns the toolbar with a 16 pixel margin but never lets it start left of a
            // third of the header. With a 900 pixel header and 500 pixel tools it starts at 384;
            // with 700 pixel tools it stops at 300. ButtonsLeft tells the header where its own
            // drawing must end.
            Action place = () => {
                Size ps = tools.GetPreferredSize(Size.Empty);
                int tx = Math.Max(header.Width / 3, header.Width - ps.Width - 16);
                tools.Location = new Point(tx, (header.Height - ps.Height) / 2);
                header.ButtonsLeft = tx;
                header.Invalidate();
            };
            header.Resize += (s, e) => place();
            tools.SizeChanged += (s, e) => place();

            search = title.Search.Box;
            title.Search.Placeholder = L.T("ស្វែងរក (Ctrl+F)", "Search (Ctrl+F)");
            search.TextChanged += (s, e) => Apply();
            title.SettingsClicked += ShowOptions;
            title.HelpClicked += p => HelpMenu();

            ResumeLayout(false);
            // Changing the sidebar filter clears the selection so hidden rows cannot be acted on.
            side.Changed += () => { table.SelectAll(false); Apply(); };
            table.Opened += Open;
            table.Menu += RowMenu;
            table.Changed += () => status.Text = table.Selection.Count > 0
                    ? L.T("បានជ្រើស ", "Selected ") + table.Selection.Count : L.T("រួចរាល់", "Ready");
            // KeyPreview lets these shortcuts work from any child control.
            KeyDown += (s, e) => {
                if (e.KeyCode == Keys.Delete && table.Focused) Delete(Chosen());
                if (e.Control && e.KeyCode == Keys.F) { e.SuppressKeyPress = true; search.Focus(); search.SelectAll(); }
                if (e.KeyCode == Keys.Escape && search.Focused) { search.Text = ""; table.Focus(); }
                if (e.Control && e.KeyCode == Keys.N) { e.SuppressKeyPress = true; AddLinks(ClipboardLinks()); }
                // Ctrl+V is only taken when the search box is not focused, so pasting into the
                // search still works.
                if (e.Control && e.KeyCode == Keys.V && !search.Focused) { e.SuppressKeyPress = true; AddLinks(ClipboardLinks()); }
            };
            DragEnter += (s, e) => { if (e.Data.GetDataPresent(DataFormats.Text)) e.Effect = DragDropEffects.Copy; };
            // The dropped text is reduced to recognised links; the dialog opens after the drop
            // event returns so the modal loop does not run inside it.
            DragDrop += (s, e) => {
                string links = string.Join(Environment.NewLine, AddDialog.Find(e.Data.GetData(DataFormats.Text) as string));
                if (links != "") BeginInvoke((Action)(() => AddLinks(links)));
            };
            Load += (s, e) => Ready();
            // Startup is called here for normal launches; for tray launches it was already queued
            // by SetVisibleCore, and its flag makes a second call harmless.
            Shown += (s, e) => { table.Focus(); Startup(); };
            licenseTimer.Tick += (s, e) => CheckLicense();
            licenseTimer.Start();
            FormClosing += OnClose;
            timer.Tick += (s, e) => Tick();
            timer.Start();
            MakeTray();
        }

        /// <summary>
        /// Styling needs a real window handle, so it is applied whenever one is created.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            Dark.TitleBar(Handle);
            if (custom) Native.Rounded(Handle);
        }

        protected override void OnResize(EventArgs e) {
            base.OnResize(e);
            if (title != null) title.Invalidate();
        }

        /// <summary>
        /// With the custom frame only the side and bottom borders are added around the client area:
        /// with FrameX of 8, a 1200 pixel client becomes a 1216 pixel window.
        /// </summary>
        protected override Size SizeFromClientSize(Size clientSize) {
            if (!custom) return base.SizeFromClientSize(clientSize);
            return new Size(clientSize.Width + 2 * Native.FrameX, clientSize.Height + Native.FrameY);
        }

        protected override void WndProc(ref Message m) {
            if (custom) {
                // Lets the default calculation produce the side and bottom borders, then restores
                // the original top so the caption area becomes client area; a maximized window
                // gets FrameY back so its top is not pushed above the screen.
                if (m.Msg == Native.WM_NCCALCSIZE && m.WParam != IntPtr.Zero) {
                    var old = (Native.RECT)Marshal.PtrToStructure(m.LParam, typeof(Native.RECT));
                    base.WndProc(ref m);
                    var r = (Native.RECT)Marshal.PtrToStructure(m.LParam, typeof(Native.RECT));
                    r.Top = old.Top + (Native.IsZoomed(Handle) ? Native.FrameY : 0);
                    Marshal.StructureToPtr(r, m.LParam, false);
                    m.Result = IntPtr.Zero;
                    return;
                }
                // Only plain client hits are remapped; borders and corners found by the default
                // handler are kept.
                if (m.Msg == Native.WM_NCHITTEST) {
                    base.WndProc(ref m);
                    if ((int)m.Result != Native.HTCLIENT) return;
                    Point p = PointToClient(Native.ScreenPoint(m.LParam));
                    // With FrameY of 8 the resize strip is 4 pixels tall and each corner zone is
                    // 12 pixels wide; the strip is skipped when maximized because a maximized
                    // window cannot be resized.
                    int edge = Math.Max(4, Native.FrameY / 2);
                    bool max = Native.IsZoomed(Handle);
                    if (!max && p.Y < edge) m.Result = (IntPtr)(p.X < edge * 3 ? Native.HTTOPLEFT : p.X > Width - edge * 3 ? Native.HTTOPRIGHT : Native.HTTOP);
                    else if (title != null && p.Y < title.Height) m.Result = (IntPtr)Native.HTCAPTION;
                    return;
                }
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Rebuilds the visible list from data.Items using the sidebar filter and the search text,
        /// and updates the header.
        /// </summary>
        void Apply() {
            string q = search.Text.Trim().ToLowerInvariant();
            // Sidebar entry 9 is the services page rather than a filter; typing a search while on
            // it falls back to entry 0 so results can show.
            if (side.Selected == Sidebar.Services && q == "") {
                services.Visible = true; table.Visible = false; tools.Visible = false;
                header.Title = Sidebar.Names[Sidebar.Services]; header.Count = "";
                header.Invalidate(); side.Invalidate(); services.Invalidate();
                return;
            }
            services.Visible = false; table.Visible = true; tools.Visible = true;
            if (side.Selected == Sidebar.Services) side.Selected = 0;
            // Search is a case-insensitive substring match on title or URL; items with a null
            // title or URL are treated as empty.
            table.SetRows(data.Items.Where(i => Sidebar.Match(side.Selected, i)
                && (q == "" || (i.Title ?? "").ToLowerInvariant().Contains(q) || (i.Url ?? "").ToLowerInvariant().Contains(q))));
            header.Title = q == "" ? Sidebar.Names[side.Selected] : L.T("លទ្ធផលស្វែងរក", "Search results");
            // The header count includes only rows whose Count is zero.
            header.Count = table.Rows.Count(r => r.Count == 0).ToString();
            header.Invalidate(); side.Invalidate();
        }

        /// <summary>
        /// Every mutation of items or settings ends here so the saved copy and the view both catch
        /// up.
        /// </summary>
        void Changed() { dirty = true; Apply(); }
        List<Item> Chosen() { return table.Selection.ToList(); }

        /// <summary>
        /// Runs every 500 ms on the UI thread.
        /// </summary>
        void Tick() {
            ticks++;
            // Once the scheduled time passes it is cleared before Pump, because Pump does nothing
            // while a schedule is set.
            if (scheduled != null && DateTime.Now >= scheduled) {
                scheduled = null;
                status.Text = L.T("ដល់ម៉ោងហើយ ចាប់ផ្តើមទាញយក", "Scheduled time reached, starting downloads");
                Pump();
            }
            if (listChanged) { listChanged = false; Apply(); }
            if (running.Count > 0) {
                table.Invalidate();
                // Rows repaint every tick while downloads run, the sidebar every fourth tick,
                // which is once every 2 seconds.
                if (ticks % 4 == 0) side.Invalidate();
            }
            double total = running.Sum(r => r.Item.Speed);
            // Shows the summed speed and number of running workers, "..." while no speed is
            // reported yet, or the scheduled start time when idle.
            speed.Text = running.Count == 0 ? (scheduled != null ? L.T("ចាប់ផ្តើមនៅ ", "Starts at ") + scheduled.Value.ToString("HH:mm") : "")
                : "↓ " + (total > 0 ? Files.Size((long)total) + "/s" : "...") + "   (" + running.Count + ")";
            // Saves at most every 3 seconds, so bursts of changes are written once.
            if (dirty && ticks % 6 == 0) Save();
        }

        /// <summary>
        /// A failed save is only logged; dirty stays true, so the next matching tick tries again.
        /// </summary>
        void Save() {
            try { Store.Save(data); dirty = false; } catch (Exception ex) { Log("Save: " + ex.Message); }
        }

        /// <summary>
        /// Returns recognised links from the clipboard text, one per line, or an empty string when
        /// the clipboard is empty, busy or throws.
        /// </summary>
        static string ClipboardLinks() {
            try { return Clipboard.ContainsText() ? string.Join(Environment.NewLine, AddDialog.Find(Clipboard.GetText())) : ""; }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Shows the add dialog, makes sure the folder exists, gets any site logins needed, then
        /// queues one item per link and starts downloads.
        /// </summary>
        void AddLinks(string preset) {
            using (var dlg = new AddDialog(preset, Settings.Folder, Probe)) {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try { Directory.CreateDirectory(dlg.Folder); }
                catch (Exception) { Warn(L.T("Folder មិនត្រឹមត្រូវ", "Invalid folder")); return; }
                // Login prompts apply only when cookies are unset or already the app's cookie
                // file; with a custom cookie file the loop stops before asking anything.
                bool logged = Settings.Cookies == "" || Settings.Cookies == InstaLogin.CookieFile;
                foreach (var site in dlg.Links.Select(Engine.LoginSite).Where(x => x != null).Distinct().ToList()) {
                    if (!logged) break;
                    if (!InstaLogin.LoggedIn(site)) {
                        // Declining the prompt or the login dialog for any site drops the whole
                        // batch, not just that link.
                        if (Msg.Ask(this, L.T(site.Name + " ត្រូវការ Login", site.Name + " needs login"),
                            L.T("ដើម្បីទាញយក Profile/Page ត្រូវ Login " + site.Name + " ម្តងសិន។\n" +
                                "ងាយបំផុត៖ ប្រើ Login ពី Chrome/Edge របស់អ្នក តាម Extension Renravex (គ្មាន captcha)។",
                                "To download a profile or page you need to log in to " + site.Name + " once.\n" +
                                "Easiest: use the login of your own Chrome/Edge through the Renravex extension (no captcha)."),
                            L.T("Login " + site.Name, "Log in"), L.T("បោះបង់", "Cancel")) != 0) return;
                        using (var l = new LoginDialog(site)) {
                            if (l.ShowDialog(this) != DialogResult.OK) return;
                        }
                    }
                    // Once a site is logged in, the app's cookie file becomes the cookie setting
                    // for later downloads.
                    Settings.Cookies = InstaLogin.CookieFile;
                    Changed();
                }
                foreach (string link in dlg.Links) {
                    bool direct = Files.IsDirectLink(link);
                    // Category comes from the URL path for direct files, otherwise image for
                    // galleries, audio when the chosen quality is mp3, and video for the rest.
                    // Later in the dialog adds items paused.
                    data.Items.Add(new Item {
                        Url = link, Title = link, Direct = direct, Folder = dlg.Folder, Quality = dlg.Quality,
                        Playlist = dlg.Playlist, Added = DateTime.Now, State = dlg.Later ? State.Paused : State.Queued,
                        Category = direct ? Files.CategoryOf(new Uri(link).AbsolutePath)
                            : (Engine.IsGallery(link) ? Category.Image : (dlg.Quality == "mp3" ? Category.Music : Category.Video))
                    });
                    // A profile link accepted by IsTikTokProfile also gets a second item flagged
                    // Photos for the profile's images, except when only audio is asked for.
                    if (Engine.IsTikTokProfile(link) && dlg.Quality != "mp3") {
                        data.Items.Add(new Item {
                            Url = link, Title = link + L.T("  ·  រូបភាព", "  ·  photos"), Photos = true,
                            Folder = dlg.Folder, Quality = dlg.Quality,
                            Added = DateTime.Now, State = dlg.Later ? State.Paused : State.Queued,
                            Category = Category.Image
                        });
                    }
                }
                side.Selected = 0;
                // Clearing the search and selecting entry 0 makes sure the new items are visible.
                search.Text = "";
                Changed();
                Pump();
            }
        }

        /// <summary>Inspects a link off the UI thread and passes the result to the preview when it's done.</summary>
        bool Probe(string url, string quality, bool playlist, Action<MediaInfo, string> done) {
            // Returns false when there is nothing to inspect, so the dialog knows no callback will
            // follow; when it returns true, done is always called once, with a result or an error
            // message.
            if (!Engine.Ready() || Files.IsDirectLink(url) || Engine.IsGallery(url)) return false;
            var options = new Options { Quality = quality, Playlist = playlist, Cookies = Settings.Cookies ?? "" };
            new Thread(() => {
                MediaInfo info = null;
                string error = null;
                try { info = Engine.Probe(url, options); }
                catch (Exception ex) { error = ex.Message; Log(ex.Message); }
                // The callback is posted to the UI thread, so the dialog can update its preview
                // directly.
                Ui(() => done(info, error));
            }) { IsBackground = true }.Start();
            return true;
        }

        /// <summary>
        /// Starts queued items, oldest first by Added, until the parallel limit is reached; a limit
        /// of zero or less still allows one.
        /// </summary>
        void Pump() {
            // Setup, shutdown and a pending schedule all hold the queue; their end paths call Pump
            // again.
            if (settingUp || closing || scheduled != null) return;
            while (running.Count < Math.Max(1, Settings.Parallel)) {
                var next = data.Items.Where(i => i.State == State.Queued && !running.Any(r => r.Item == i))
                    .OrderBy(i => i.Added).FirstOrDefault();
                if (next == null) break;
                // A non-direct item needs the external tools; if they are missing, setup is
                // started and the queue waits for it to finish.
                if (!next.Direct && !Engine.Ready()) { RunSetup(false, false); return; }
                var r = new Runner(next, Settings, Ui, Log, Finished);
                // Child items reported by a worker are only flagged here; the next Tick rebuilds
                // the view.
                r.Child = c => { data.Items.Add(c); dirty = true; listChanged = true; };
                running.Add(r);
                r.Start();
            }
            Changed();
        }

        /// <summary>
        /// Called when a worker ends; it frees the slot, sets the final state, then calls Pump to
        /// start the next queued item.
        /// </summary>
        void Finished(Runner r, bool ok) {
            running.Remove(r);
            Item i = r.Item;
            i.Speed = 0;
            i.Eta = -1;
            // A stopped worker leaves the item paused, unless Pause or Delete already changed its
            // state.
            if (r.Stopped) {
                if (i.State == State.Active) i.State = State.Paused;
            } else if (ok) {
                i.State = State.Done;
                i.Percent = 100;
                i.Force = false;
                // An item still titled with its URL takes the downloaded file's name.
                if (i.Title == i.Url && i.FilePath != null) i.Title = Path.GetFileName(i.FilePath);
                status.Text = "✔ " + i.Title;
            } else if (i.Count > 0) {
                i.State = State.Done;
                i.Percent = 100;
                i.Force = false;
                status.Text = "✔ " + i.Title + "  ·  " + i.Count + L.T(" ឯកសារ — ខ្លះមានបញ្ហា (មើល Log)", " files — some failed (see the Log)");
            } else {
                i.State = State.Failed;
                status.Text = Explain(i);
            }
            Changed();
            Pump();
        }

        /// <summary>
        /// Turns an item's error into a status line, pointing at the login setting when the text
        /// mentions login, 401, 403, cookies or authorisation on a non-direct item.
        /// </summary>
        static string Explain(Item i) {
            string error = (i.Error ?? "").ToLowerInvariant();
            if (!i.Direct && (error.Contains("login") || error.Contains("log in") || error.Contains("401") ||
                error.Contains("403") || error.Contains("cookie") || error.Contains("authoriz") || error.Contains("authenticat"))) {
                // When the URL matches no known site, the message names a default site.
                WebSite site = Engine.SiteOf(i.Url) ?? WebSite.Instagram;
                return L.T("ត្រូវការ Login — ចុច \"កំណត់\" → Login " + site.Name,
                           "Login needed — open \"Settings\" → Log in to " + site.Name);
            }
            return string.IsNullOrEmpty(i.Error) ? L.T("មានបញ្ហា — មើល Log ក្នុងម៉ឺនុយជំនួយ", "Failed — see the Log in the Help menu")
                : L.T("មានបញ្ហា៖ ", "Failed: ") + i.Error;
        }

        void Resume(List<Item> items) {
            // Resuming clears any pending schedule, since Pump would otherwise keep holding the
            // queue.
            scheduled = null;
            foreach (var i in items.Where(x => x.State == State.Paused || x.State == State.Failed)) i.State = State.Queued;
            Changed();
            Pump();
        }

        /// <summary>
        /// Only queued or active items change; a running worker is stopped, and its Finished call
        /// then sees Stopped and leaves the item paused.
        /// </summary>
        void Pause(List<Item> items) {
            foreach (var i in items.Where(x => x.State == State.Queued || x.State == State.Active)) {
                i.State = State.Paused;
                i.Speed = 0;
                var r = running.FirstOrDefault(x => x.Item == i);
                if (r != null) r.Stop();
            }
            Changed();
        }

        /// <summary>
        /// Requeues items that are not active and have a URL, with Force set and the partial file
        /// forgotten so the next run starts from scratch.
        /// </summary>
        void Redownload(List<Item> items) {
            foreach (var i in items.Where(x => x.State != State.Active && x.Url != "" && !running.Any(r => r.Item == x))) {
                // A group's previous child items are removed and its totals reset so the new run
                // can fill them again.
                if (i.Count > 0) {
                    data.Items.RemoveAll(x => x.Parent == i.Id);
                    i.Count = 0;
                    i.Size = 0;
                }
                i.State = State.Queued;
                i.Percent = 0;
                i.Force = true;
                i.PartPath = null;
            }
            Changed();
            Pump();
        }

        /// <summary>
        /// Removes items from the list and, if asked, moves their finished and partial files to the
        /// Recycle Bin.
        /// </summary>
        void Delete(List<Item> items) {
            if (items.Count == 0) return;
            // Selecting a group also selects its children: for example, a group of 5 files makes
            // the prompt count 6 items.
            var groups = new HashSet<string>(items.Where(i => i.Count > 0).Select(i => i.Id));
            items = items.Concat(data.Items.Where(i => i.Parent != null && groups.Contains(i.Parent) && !items.Contains(i))).ToList();
            int answer = Msg.Ask(this, L.T("លុប ", "Remove ") + items.Count + L.T(" ចេញពីបញ្ជី?", " from the list?"),
                L.T("អ្នកអាចទុកឯកសារដែលបានទាញយក ឬផ្ញើវាទៅ Recycle Bin។",
                    "You can keep the downloaded files or send them to the Recycle Bin."),
                L.T("លុបតែពីបញ្ជី", "List only"), L.T("លុបឯកសារផង", "Delete files too"), L.T("បោះបង់", "Cancel"));
            // Button 0 means list only and button 1 means delete files too; any other answer,
            // including Cancel, leaves everything untouched.
            if (answer != 0 && answer != 1) return;
            // Running workers are stopped before their files are touched or the items removed.
            Pause(items);
            table.SelectAll(false);
            foreach (var i in items) {
                if (answer == 1) {
                    foreach (string f in new[] { i.FilePath, i.PartPath }) {
                        try {
                            // A file that cannot be recycled is logged and reported, but the item
                            // is still removed from the list.
                            if (f != null && File.Exists(f)) Recycle(f);
                        } catch (Exception ex) {
                            Log(ex.Message);
                            status.Text = L.T("លុបឯកសារមិនបាន៖ ", "Could not delete the file: ") + ex.Message;
                        }
                    }
                }
                data.Items.Remove(i);
            }
            Changed();
        }

        /// <summary>
        /// Hands the file to the Windows shell; the extra null character ends the path list, which
        /// the shell expects double-null terminated. A nonzero result becomes an IOException for
        /// Delete to report.
        /// </summary>
        void Recycle(string path) {
            var op = new ShellFileOperation {
                Window = Handle, Function = 3, From = Path.GetFullPath(path) + '\0',
                Flags = 0x0010 | 0x0040 | 0x4000
            };
            int result = SHFileOperation(ref op);
            if (result != 0) throw new IOException("Windows error " + result);
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct ShellFileOperation {
            public IntPtr Window;
            public uint Function;
            public string From, To;
            public ushort Flags;
            public bool Aborted;
            public IntPtr Mappings;
            public string Title;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHFileOperation(ref ShellFileOperation operation);

        /// <summary>
        /// Opens a finished file whose file still exists; for anything else it shows the folder
        /// instead.
        /// </summary>
        void Open(Item i) {
            if (i.State != State.Done || i.FilePath == null || !File.Exists(i.FilePath)) {
                OpenFolder(i);
                return;
            }
            // Program files need the second button; closing the prompt or choosing the first
            // button cancels.
            if (i.Category == Category.Program && Msg.Ask(this, L.T("ប្រុងប្រយ័ត្ន", "Be careful"),
                L.T("ឯកសារនេះជាកម្មវិធី អាចធ្វើការផ្លាស់ប្តូរលើកុំព្យូទ័រ។ បើកតែបើអ្នកទុកចិត្តប្រភពរបស់វា។\n\n",
                    "This file is a program and can make changes to your computer. Only open it if you trust where it came from.\n\n") + i.Url,
                L.T("កុំបើក", "Don't open"), L.T("បើកកម្មវិធី", "Open program")) != 1)
                return;
            try { Process.Start(i.FilePath); }
            catch (Exception ex) { Warn(ex.Message); }
        }

        /// <summary>
        /// For a group it selects the last child file that still exists, otherwise the item's own
        /// file, and otherwise opens the item's folder or the default one, creating it first.
        /// </summary>
        void OpenFolder(Item i) {
            try {
                var file = i == null || i.Count == 0 ? null : data.Items.LastOrDefault(
                    x => x.Parent == i.Id && x.FilePath != null && File.Exists(x.FilePath));
                // Paths are quoted because the argument is parsed by Explorer and may contain
                // spaces.
                if (file != null) Process.Start("explorer.exe", "/select," + Engine.Quote(file.FilePath));
                else if (i != null && i.FilePath != null && File.Exists(i.FilePath)) Process.Start("explorer.exe", "/select," + Engine.Quote(i.FilePath));
                else {
                    string folder = i == null || i.Folder == null ? Settings.Folder : i.Folder;
                    Directory.CreateDirectory(folder);
                    Process.Start("explorer.exe", Engine.Quote(folder));
                }
            } catch (Exception ex) { Warn(ex.Message); }
        }

        /// <summary>
        /// Renames a finished file in place, keeping its extension and folder.
        /// </summary>
        void Rename(Item i) {
            if (i.State != State.Done || i.FilePath == null || !File.Exists(i.FilePath)) { Warn(L.T("ប្តូរឈ្មោះបានតែឯកសារដែលចប់រួច", "Only finished files can be renamed")); return; }
            using (var dlg = new RenameDialog(Path.GetFileNameWithoutExtension(i.FilePath), Path.GetExtension(i.FilePath))) {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try {
                    string dest = Path.Combine(Path.GetDirectoryName(i.FilePath), Files.SafeName(dlg.NewName) + Path.GetExtension(i.FilePath));
                    // The move is skipped when the name does not change; if the target already
                    // exists, File.Move throws and the item keeps its old path.
                    if (dest != i.FilePath) File.Move(i.FilePath, dest);
                    i.FilePath = dest;
                    i.Title = Path.GetFileName(dest);
                } catch (Exception ex) { Warn(ex.Message); }
            }
            Changed();
        }

        void ShowProperties(Item i) {
            using (var dlg = new PropertiesDialog(i)) dlg.ShowDialog(this);
        }

        /// <summary>
        /// Single-item actions use the first selected item; Rename is only enabled when exactly one
        /// finished item is selected.
        /// </summary>
        void RowMenu(Point where) {
            var items = Chosen();
            if (items.Count == 0) return;
            Item one = items[0];
            var menu = new DarkMenu();
            menu.Add(L.T("បើក", "Open"), () => Open(one), one.State == State.Done);
            menu.Add(L.T("បើក Folder", "Open folder"), () => OpenFolder(one));
            menu.Line();
            menu.Add(L.T("ប្តូរឈ្មោះ...", "Rename..."), () => Rename(one), items.Count == 1 && one.State == State.Done);
            menu.Add(L.T("ចម្លង Link", "Copy link"), () => {
                string text = string.Join(Environment.NewLine, items.Where(i => i.Url != "").Select(i => i.Url));
                if (text != "") Clipboard.SetText(text);
            });
            menu.Add(L.T("ទាញយកម្តងទៀត", "Download again"), () => Redownload(items), items.Any(i => i.State != State.Active && i.Url != ""));
            menu.Line();
            menu.Add(L.T("បន្ត", "Resume"), () => Resume(items), items.Any(i => i.State == State.Paused || i.State == State.Failed));
            menu.Add(L.T("ផ្អាក", "Pause"), () => Pause(items), items.Any(i => i.State == State.Active || i.State == State.Queued));
            menu.Add(L.T("លុប...", "Delete..."), () => Delete(items));
            menu.Line();
            menu.Add(L.T("ព័ត៌មាន (Properties)", "Properties"), () => ShowProperties(one));
            menu.Show(table, where);
        }

        /// <summary>
        /// Offers bulk resume, the parallel limit and clearing finished entries from the list.
        /// </summary>
        void QueueMenu() {
            var menu = new DarkMenu();
            menu.Add(L.T("បន្តទាំងអស់", "Resume all"), () => Resume(data.Items.ToList()));
            menu.Line();
            for (int n = 1; n <= 4; n++) {
                // A separate copy is needed because the lambdas all share the loop variable n;
                // without it every entry would run after the loop ended and set the limit to 5.
                int count = n;
                menu.Add((Settings.Parallel == n ? "✔ " : "     ") + L.T("ទាញយកព្រមគ្នា ", "Simultaneous downloads: ") + n, () => {
                    Settings.Parallel = count;
                    Changed();
                    Pump();
                });
            }
            menu.Line();
            menu.Add(L.T("លុបបញ្ជីដែលចប់ (ទុកឯកសារ)", "Clear finished (keep files)"), () => {
                // Only list entries go; files on disk stay, as the label says.
                data.Items.RemoveAll(i => i.State == State.Done);
                table.SelectAll(false);
                Changed();
            });
            menu.Show(Cursor.Position);
        }

        /// <summary>
        /// Sets or clears a delayed start for the whole queue.
        /// </summary>
        void Schedule() {
            using (var dlg = new ScheduleDialog(scheduled)) {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                scheduled = dlg.When;
                if (scheduled != null) {
                    // Paused items are requeued so they start at the set time; Pump stays blocked
                    // until Tick clears the schedule.
                    foreach (var i in data.Items.Where(x => x.State == State.Paused).ToList()) i.State = State.Queued;
                    status.Text = L.T("នឹងចាប់ផ្តើមនៅ ", "Will start at ") + scheduled.Value.ToString("HH:mm")
                        + L.T(" ថ្ងៃ ", " on ") + scheduled.Value.ToString("yyyy-MM-dd");
                    Changed();
                } else {
                    status.Text = L.T("បានបោះបង់ម៉ោង", "Schedule cleared");
                    // Clearing the schedule frees the queue at once.
                    Pump();
                }
            }
        }

        void ShowOptions() {
            using (var dlg = new OptionsDialog(Settings)) {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // Settings are applied straight away; only the language and the title bar style
                // need a restart.
                NativeHost.AutoStart(Settings.StartWithWindows);
                Changed();
                Pump();
                if (dlg.LanguageChanged) AskRestart();
                else if (dlg.TitleChanged && Msg.Ask(this, L.T("បើកកម្មវិធីឡើងវិញ", "Restart"), L.T("Title bar ថ្មីនឹងប្រើពេលបើកកម្មវិធីឡើងវិញ។", "The title bar changes after the app restarts."),
                    L.T("បើកឡើងវិញឥឡូវ", "Restart now"), L.T("ពេលក្រោយ", "Later")) == 0) Restart();
            }
        }

        /// <summary>Saves the language and offers to restart the app so every screen is rebuilt in the new language.</summary>
        void SetLanguage(bool en) {
            L.Save(en);
            // Returns early when the chosen language is already in use.
            if (en == L.En) return;
            AskRestart();
        }

        void AskRestart() {
            // The prompt is written in the language being switched to, taken as the opposite of
            // L.En.
            bool en = !L.En;
            if (Msg.Ask(this, en ? "Change language" : "ប្តូរភាសា",
                en ? "Restart the app now to use English?\nDownloads will continue after the restart."
                   : "បើកកម្មវិធីឡើងវិញឥឡូវ ដើម្បីប្រើភាសាខ្មែរ?\nការទាញយកនឹងបន្តក្រោយបើកឡើងវិញ។",
                en ? "Restart now" : "បើកឡើងវិញឥឡូវ", en ? "Later" : "ពេលក្រោយ") == 0) Restart();
        }

        /// <summary>
        /// Saves first; the close that Application.Restart triggers is not a user close, so OnClose
        /// pauses workers and saves again.
        /// </summary>
        void Restart() {
            Save();
            Application.Restart();
        }

        /// <summary>
        /// Checks the saved licence key in the background; a refused key is forgotten and the app
        /// restarts.
        /// </summary>
        void CheckLicense() {
            var now = License.Current;
            // Skips the check while one is still running, or when no licence is loaded.
            if (checking || now == null) return;
            checking = true;
            new Thread(() => {
                var answer = License.Call("check", now.Key);
                Ui(() => {
                    checking = false;
                    if (answer.Ok) { RemindRenew(); return; }
                    // A refusal is explained by its code; any other failure falls back to checking
                    // the saved licence locally, and if that finds no problem the failed check is
                    // ignored.
                    string problem = answer.Refused ? License.Explain(answer.Code) : License.Problem(License.Current);
                    if (problem == null) return;
                    if (answer.Refused) License.Forget(now.Key);
                    Msg.Ask(this, "License", problem, L.T("យល់ព្រម", "OK"));
                    // The restart sends the new process through Main's licence loop, which asks
                    // for a key again.
                    Restart();
                });
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Shows "your license ends in a few days" once a day — as a balloon when the app is in the
        /// tray, so it never pops up in front of somebody who is working.
        /// </summary>
        void RemindRenew() {
            LicenseInfo lic = License.Current;
            int left = License.DaysLeft(lic);
            string day = DateTime.Today.ToString("yyyy-MM-dd");
            // Fires only when 0 to 3 days are left and not yet on this calendar day; the day is
            // saved at once so a crash cannot repeat the reminder.
            if (left < 0 || left > 3 || Settings.RenewReminded == day) return;
            Settings.RenewReminded = day;
            Save();
            bool trial = License.IsTrial(lic);
            string head = trial ? L.T("ការសាកល្បងជិតចប់", "Your free trial ends soon")
                : L.T("License ជិតផុតកំណត់", "Your license ends soon");
            string body = (left == 0 ? L.T("ផុតកំណត់ថ្ងៃនេះ។ ", "It ends today. ")
                                     : L.T("នៅសល់ " + left + " ថ្ងៃ។ ", left + " days left. "))
                          + (trial ? L.T("ទិញ License ដើម្បីបន្តប្រើ ZennoVex។",
                                         "Buy a license to keep using ZennoVex.")
                                   : L.T("បន្ត License ដើម្បីប្រើបន្តដោយគ្មានការរំខាន។",
                                         "Renew to keep using it without interruption."));
            // A trial has no key to renew, so the purchase page opens without one.
            string renew = trial ? null : lic.Key;
            if (!Visible && tray != null) {           // in the tray: balloon, and a click opens the purchase page
                EventHandler click = null;
                // The handler removes itself, so one balloon click opens the page once and
                // handlers do not pile up across reminders.
                click = (s, e) => { tray.BalloonTipClicked -= click; License.OpenBuy(renew); };
                tray.BalloonTipClicked += click;
                tray.ShowBalloonTip(8000, head, body, ToolTipIcon.Info);
            } else if (Msg.Ask(this, head, body, trial ? L.T("ទិញ License", "Buy a license") : L.T("បន្ត License", "Renew"), L.T("ពេលក្រោយ", "Later")) == 0) {
                License.OpenBuy(renew);
            }
        }

        /// <summary>
        /// Looks for a new app version in the background; automatic checks stay silent unless an
        /// update is found.
        /// </summary>
        void CheckUpdate(bool manual) {
            if (updating) return;
            updating = true;
            if (manual) status.Text = L.T("កំពុងពិនិត្យ Update...", "Checking for updates...");
            new Thread(() => {
                UpdateInfo u = Updater.Check();
                // The error is read on the same thread right after the check, before another check
                // could change it.
                string error = Updater.LastError;
                Ui(() => {
                    updating = false;
                    // No update info with an empty error means the app is current; with an error,
                    // the check itself failed. Only manual checks report either.
                    if (u == null) {
                        if (manual) {
                            status.Text = L.T("រួចរាល់", "Ready");
                            if (error != "") Warn(L.T("ពិនិត្យ Update មិនបាន — សូមពិនិត្យអ៊ីនធឺណិត\n\n", "Could not check for updates — please check the internet\n\n") + error, "Update");
                            else Warn(L.T("អ្នកកំពុងប្រើជំនាន់ថ្មីបំផុត ", "You have the latest version ") + AppVersion.Text, "Update");
                        }
                        return;
                    }
                    ShowUpdate(u);
                });
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// After a successful installer launch the app saves and exits so the installer can replace
        /// it; declining a required update also exits.
        /// </summary>
        void ShowUpdate(UpdateInfo u) {
            using (var dlg = new UpdateDialog(u)) {
                if (dlg.ShowDialog(this) == DialogResult.OK && dlg.InstallerPath != null) {
                    try { Updater.Install(dlg.InstallerPath); }
                    catch (Exception ex) {
                        Warn(L.T("បើកកម្មវិធីដំឡើងមិនបាន៖ ", "Could not start the installer: ") + ex.Message);
                        return;
                    }
                    Save();
                    Application.Exit();
                } else if (u.Required) {
                    Application.Exit();
                }
            }
        }

        /// <summary>
        /// Restarts after the licence is removed, so the licence prompt in Main appears.
        /// </summary>
        void ShowLicense() {
            if (License.Current == null) return;
            using (var dlg = new LicenseInfoDialog(License.Current)) {
                dlg.ShowDialog(this);
                if (dlg.Removed) Restart();
            }
        }

        /// <summary>
        /// Every entry passes true as the last argument, unlike the row menu, whose entries pass a
        /// per-selection condition there.
        /// </summary>
        void HelpMenu() {
            var menu = new DarkMenu();
            menu.Add(L.T("របៀបប្រើ", "How to use"), () => Warn(
                L.T("ដាក់ Link៖ ចុច \"ដាក់ Link\" ឬចុច Ctrl+V\n" +
                    "ច្រើនវីដេអូ៖ ដាក់ Link មួយក្នុងមួយបន្ទាត់\n" +
                    "Playlist៖ ធីក \"Playlist ទាំងមូល\"\n" +
                    "Channel / Profile៖ ដាក់ Link របស់វា\n" +
                    "ឯកសារ (ZIP, PDF, EXE...)៖ ដាក់ Link ផ្ទាល់ទៅឯកសារ\n\n",
                    "Add: click \"Add link\" or press Ctrl+V\n" +
                    "Many videos: one link per line\n" +
                    "Playlist: tick \"whole playlist\"\n" +
                    "Channel / Profile: paste its link\n" +
                    "Files (ZIP, PDF, EXE...): paste the direct file link\n\n") +
                L.T("Right-click លើបញ្ជី ដើម្បីបើក ប្តូរឈ្មោះ ឬទាញយកម្តងទៀត\n\n" +
                    "Instagram / Facebook / TikTok៖ ចុច \"កំណត់\" → Login\n\n" +
                    "បើវីដេអូទាញយកលែងកើត៖ Update ឧបករណ៍\n\nទាញយកតែអ្វីដែលអ្នកមានសិទ្ធិប្រើ។",
                    "Right-click the list to open, rename or download again\n\n" +
                    "Instagram / Facebook / TikTok: \"Settings\" → Log in\n\n" +
                    "If videos stop downloading: Update tools\n\nOnly download what you have the right to use."),
                L.T("របៀបប្រើ", "How to use")), true);
            menu.Add(L.T("Update ឧបករណ៍", "Update tools"), () => RunSetup(true), true);
            menu.Add(L.T("ដំឡើង Browser Extension...", "Install the browser extension..."), ExtensionHelp, true);
            menu.Add(L.T("ពិនិត្យ Update", "Check for updates"), () => CheckUpdate(true), true);
            menu.Add("License...", ShowLicense, true);
            menu.Line();
            menu.Add((L.En ? "     " : "✔ ") + "ភាសាខ្មែរ", () => SetLanguage(false), true);
            menu.Add((L.En ? "✔ " : "     ") + "English", () => SetLanguage(true), true);
            menu.Line();
            menu.Add(L.T("ព័ត៌មានលម្អិត (Log)", "Log"), ShowLog, true);
            menu.Add(L.T("អំពីកម្មវិធី", "About"), () => Warn(L.T(
                "ZennoVex " + AppVersion.Text + "\nក្រុមហ៊ុន Renravex ឯ.ក / Renravex Co., Ltd.\nrenravex.example" +
                "\n\nប្រើ yt-dlp, gallery-dl, FFmpeg និង Deno" + (Engine.ToolVersions() == "" ? "" : "\n" + Engine.ToolVersions()),
                    "ZennoVex " + AppVersion.Text + "\nRenravex Co., Ltd.\nrenravex.example" +
                    "\n\nUses yt-dlp, gallery-dl, FFmpeg and Deno" + (Engine.ToolVersions() == "" ? "" : "\n" + Engine.ToolVersions())), L.T("អំពីកម្មវិធី", "About")), true);
            menu.Show(Cursor.Position);
        }

        /// <summary>
        /// Requests from the browser carry the extension's version, so the app can tell an old
        /// extension apart without the user being asked — the extension has to be reloaded by hand,
        /// so we show it once per run and offer the folder.
        /// </summary>
        void CheckExtension(string ext) {
            Version v, min = new Version(AppVersion.Text);
            // Stale means the reported version is missing, cannot be parsed, or is lower than the
            // app's: "2.7.1" against "2.8" warns, while "2.8.1" does not.
            bool stale = !Version.TryParse(ext, out v) || v < min;
            if (!stale || extensionWarned) return;
            // Warns once per run, no matter how many messages arrive.
            extensionWarned = true;
            string folder = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "Extension");
            ShowWindow();
            int answer = Msg.Ask(this,
                L.T("Extension ក្នុង Browser ជាជំនាន់ចាស់", "The browser extension is out of date"),
                L.T("Extension ក្នុង Browser របស់អ្នកជាជំនាន់ " + (ext == "" ? "ចាស់" : ext) + " ប៉ុន្តែកម្មវិធីជា " + AppVersion.Text + "។ " +
                    "ដោយសារបែបនេះ ប៊ូតុងទាញយកលើ Feed និង Login ពី Browser មិនដំណើរការ។\n\n" +
                    "វិធី Update (ម្តងប៉ុណ្ណោះ)៖\n" +
                    "1. បើក edge://extensions (ឬ chrome://extensions)\n" +
                    "2. ចុច Remove លើ ZennoVex ចាស់\n" +
                    "3. ចុច \"Load unpacked\" ហើយជ្រើសថត៖\n    " + folder + "\n    (ចុចប៊ូតុងខាងក្រោម ដើម្បីបើកថតនេះ)\n" +
                    "4. Refresh ទំព័រ Instagram (F5)",
                    "The extension in your browser is version " + (ext == "" ? "(old)" : ext) + " but the app is " + AppVersion.Text + ". " +
                    "Because of that the download button on feeds and the browser login do not work.\n\n" +
                    "To update it (once):\n" +
                    "1. Open edge://extensions (or chrome://extensions)\n" +
                    "2. Click Remove on the old ZennoVex\n" +
                    "3. Click \"Load unpacked\" and choose the folder:\n    " + folder + "\n    (the button below opens it)\n" +
                    "4. Refresh the Instagram page (F5)"),
                L.T("បើកថត Extension", "Open the Extension folder"), L.T("បិទ", "Close"));
            if (answer != 0) return;
            // The folder path is also copied so it can be pasted into the browser's folder picker;
            // failures of either step are ignored.
            try { Clipboard.SetText(folder); } catch (Exception) { }
            try { Process.Start("explorer.exe", Engine.Quote(folder)); } catch (Exception) { }
        }

        /// <summary>
        /// Explains how to load the bundled extension and can open its folder next to the
        /// executable.
        /// </summary>
        void ExtensionHelp() {
            string folder = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "Extension");
            int answer = Msg.Ask(this, L.T("ដំឡើង Browser Extension", "Install the browser extension"),
                L.T("Chrome ឬ Edge៖\n1. បើក chrome://extensions (Edge៖ edge://extensions)\n" +
                    "2. បើក \"Developer mode\"\n3. ចុច \"Load unpacked\" ហើយជ្រើសថត Extension (ចុចប៊ូតុងខាងក្រោម ដើម្បីបើកថតនោះ)\n" +
                    "4. Pin icon Renravex នៅលើ Toolbar\n\n" +
                    "ពេល Extension មាននៅ Chrome Web Store / Edge Add-ons ការដំឡើងនឹងងាយស្រួលជាងនេះ។",
                    "Chrome or Edge:\n1. Open chrome://extensions (Edge: edge://extensions)\n" +
                    "2. Turn on \"Developer mode\"\n3. Click \"Load unpacked\" and choose the Extension folder (the button below opens it)\n" +
                    "4. Pin the Renravex icon on the toolbar\n\n" +
                    "Once the extension is in the Chrome Web Store / Edge Add-ons, installing gets simpler."),
                L.T("បើកថត Extension", "Open the Extension folder"), L.T("បិទ", "Close"));
            if (answer != 0) return;
            try { Process.Start("explorer.exe", Engine.Quote(folder)); } catch (Exception ex) { Warn(ex.Message); }
        }

        /// <summary>
        /// Copies the text under the lock so workers can keep logging while the dialog is open.
        /// </summary>
        void ShowLog() {
            string text;
            lock (log) text = log.ToString();
            using (var dlg = new LogDialog(text)) dlg.ShowDialog(this);
        }

        /// <summary>
        /// Downloads or updates the external tools on a worker thread; settingUp holds the queue
        /// until it finishes.
        /// </summary>
        void RunSetup(bool isUpdate, bool quiet = false) {
            if (settingUp) return;
            // Refuses while a non-direct item runs, since those use the tools being replaced;
            // quiet only skips the warning.
            if (running.Any(r => !r.Item.Direct)) {
                if (!quiet) Warn(L.T("សូមរង់ចាំ ឬផ្អាកការទាញយកសិន", "Please wait or pause the downloads first"));
                return;
            }
            settingUp = true;
            if (quiet) status.Text = L.T("កំពុងពិនិត្យ Update ឧបករណ៍...", "Checking the tools for updates...");
            new Thread(() => {
                string error = null;
                var updated = new List<string>();
                try {
                    // Progress arrives from the worker and is posted to the status label.
                    updated = Engine.Setup(isUpdate, (name, pct) => Ui(() => status.Text = L.T("កំពុងទាញយកឧបករណ៍ ", "Downloading tool ") + name + "  " + pct + "%"), Log);
                } catch (Exception ex) { error = ex.Message; Log(ex.ToString()); }
                Ui(() => {
                    settingUp = false;
                    // Only a successful run records the version and time, so a failed run repeats
                    // at the next start.
                    if (error == null) { Settings.LastVersion = AppVersion.Text; Settings.ToolsChecked = DateTime.Now; dirty = true; }
                    if (error != null) status.Text = L.T("Update ឧបករណ៍មិនបាន៖ ", "Tool update failed: ") + error;
                    else if (updated.Count > 0) status.Text = L.T("បាន Update៖ ", "Updated: ") + string.Join(", ", updated.ToArray()) + " ✔";
                    else status.Text = isUpdate ? L.T("ឧបករណ៍ទាំងអស់ជាជំនាន់ថ្មីបំផុតហើយ ✔", "All tools are up to date ✔") : L.T("ឧបករណ៍រួចរាល់ ✔", "Tools ready ✔");
                    // The queue restarts only when the tools are usable, so a failed setup does
                    // not start the setup loop again through Pump.
                    if (Engine.Ready()) Pump();
                });
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// A user close hides to the tray unless exiting is set; other close reasons and a real
        /// exit go on to shut down.
        /// </summary>
        void OnClose(object sender, FormClosingEventArgs e) {
            if (!exiting && e.CloseReason == CloseReason.UserClosing) {
                e.Cancel = true;
                Hide();
                // The first hide shows a balloon once, and the saved flag stops it from showing
                // again.
                if (!Settings.TrayHintShown) {
                    Settings.TrayHintShown = true;
                    dirty = true;
                    tray.ShowBalloonTip(4000, "ZennoVex", L.T("កម្មវិធីនៅតែដំណើរការនៅទីនេះ។ ចុចលើ Icon ដើម្បីបើកវិញ ឬ Right-click → ចាកចេញ។",
                        "Still running here. Click the icon to open it, or right-click → Exit."), ToolTipIcon.Info);
                }
                return;
            }
            // Closing with downloads running needs the second button; anything else keeps the app
            // open.
            if (running.Count > 0 && (e.CloseReason == CloseReason.UserClosing || exiting)) {
                if (Msg.Ask(this, L.T("បិទកម្មវិធី?", "Close the app?"), L.T("កំពុងទាញយក។ អ្នកអាចបន្តពេលបើកកម្មវិធីម្តងទៀត។", "Downloads are running. You can resume them next time you open the app."),
                    L.T("បន្តទាញយក", "Keep downloading"), L.T("បិទកម្មវិធី", "Close app")) != 1) { e.Cancel = true; return; }
            }
            // closing is set before workers are stopped, so their Finished calls cannot start new
            // downloads.
            closing = true;
            // Running items are saved as paused, so the next launch does not start them until
            // resumed.
            foreach (var r in running.ToList()) { r.Item.State = State.Paused; r.Stop(); }
            Save();
        }

        void Warn(string text, string title = null) { Msg.Ask(this, title ?? L.T("ជូនដំណឹង", "Notice"), text, L.T("យល់ព្រម", "OK")); }

        /// <summary>
        /// Posts an action to the UI thread; it is dropped when the form is gone or has no handle
        /// yet, and a race with disposal is caught.
        /// </summary>
        void Ui(Action a) {
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(a); } catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Keeps the log bounded: past 400,000 characters the oldest 200,000 are cut, so a 400,010
        /// character log drops to 200,010 before the new line.
        /// </summary>
        void Log(string line) {
            lock (log) {
                if (log.Length > 400000) log.Remove(0, 200000);
                log.AppendLine(line);
            }
        }

        [DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();

        [STAThread]
        static void Main(string[] args) {
            // When the browser starts the executable as its messaging host, it serves that role
            // and never opens a window.
            if (NativeHost.IsHostCall(args)) { NativeHost.Run(); return; }
            bool tray = args.Contains("--tray");
            L.Load();
            bool own;
            // The named mutex lets only one instance own the app, and it stays held until
            // Application.Run returns.
            using (var mutex = new Mutex(true, "RenravexDownloadManager", out own)) {
                // A second launch asks the running instance to show itself, or only to respond for
                // a tray launch, and exits if the message gets through within 1.5 seconds.
                if (!own && Bridge.Send("{\"type\":\"" + (tray ? "ping" : "show") + "\"}", 1500)) return;
                if (!own) {
                    bool free;
                    // If the owner did not answer, it may still be shutting down, as after a
                    // restart, so the launch waits up to 10 seconds; an abandoned mutex still
                    // counts as acquired.
                    try { free = mutex.WaitOne(10000); } catch (AbandonedMutexException) { free = true; }
                    if (!free) {
                        MessageBox.Show(L.T("ZennoVex កំពុងបើករួចហើយ", "ZennoVex is already running"));
                        return;
                    }
                }
                if (Environment.OSVersion.Platform == PlatformID.Win32NT) SetProcessDPIAware();
                // Web requests are set to TLS 1.2 and up to 16 connections per host before any
                // network code runs.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                System.Net.ServicePointManager.DefaultConnectionLimit = 16;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // The frame style is read before any form exists, and a load failure is ignored.
                try { Chrome.Custom = !Store.Load().Settings.NativeTitle; } catch (Exception) { }
                // Loops until a valid licence is current: a valid saved one passes straight
                // through, a language change reopens the dialog in the new language, and a cancel
                // ends the app.
                while (true) {
                    var saved = License.LoadSaved();
                    string problem = License.Problem(saved);
                    if (saved != null && problem == null) { License.Current = saved; break; }
                    using (var dlg = new LicenseDialog(License.SavedKey(), problem)) {
                        var r = dlg.ShowDialog();
                        if (dlg.LanguageChanged) continue;
                        if (r != DialogResult.OK) return;
                    }
                    if (License.Current != null) break;
                }
                // The tray flag becomes StartHidden, so the window stays hidden until it is opened
                // from the tray.
                Application.Run(new MainForm { StartHidden = tray });
            }
        }
    }
}
