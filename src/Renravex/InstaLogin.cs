/*
 * Gets a site's session cookies and keeps them in one shared cookie file in the Netscape
 * tab-separated format. Two paths feed that file: Run starts Edge or Chrome with a private profile
 * and remote debugging, then polls the DevTools endpoint until the site's session cookies appear
 * and closes the browser; SaveFromBrowser takes cookies the extension has already gathered. Both
 * end in Save, which keeps the site's cookies, carries over every other site's lines and rewrites
 * the file. LoggedIn reads the same file. Migrate runs before each read or write so the old file
 * is seen. Logout removes the files and the profile.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace Renravex
{
    // ==================================================================
    //   Log in through a browser window : a person types their password
    //   on the site itself, and we read the session cookies that login
    //   produces. The app never sees the password, because it never
    //   asks for one.
    //
    //   Cookies are read over the browser's DevTools protocol — no
    //   third-party library — and written to Renravex's own cookie
    //   jar in the Netscape cookie file format.
    //
    //   A Renravex browser profile is kept, so the next login is one
    //   click. Logging out deletes the profile as well as the cookies.
    // ==================================================================
    internal static class InstaLogin
    {
        /// <summary>
        /// Root of everything this class writes: both cookie files, browser.txt and the browser
        /// profile all sit under the per-user local application data folder.
        /// </summary>
        private static string Folder
        {
            get { return Path.Combine(Environment.GetFolderPath(
                  Environment.SpecialFolder.LocalApplicationData), "ZennoVex"); }
        }

        public static string CookieFile
        {
            get { return Path.Combine(Folder, "app-cookies.txt"); }
        }
        // The Instagram-only file the app wrote before it could go anywhere
        // else. Still read, so a login made by an older copy keeps working.
        public static string OldCookieFile
        {
            get { return Path.Combine(Folder, "instagram-cookies.txt"); }
        }
        /// <summary>
        /// Passed to the browser as --user-data-dir, so a sign-in survives between runs; the
        /// browser also writes its DevToolsActivePort file here, which Run polls.
        /// </summary>
        private static string ProfileDir
        {
            get { return Path.Combine(Folder, "browser"); }
        }
        /// <summary>
        /// The sites SaveFromBrowser walks; each one is looked up in the extension's map by its
        /// lower-cased name.
        /// </summary>
        public static readonly WebSite[] All = new WebSite[]
            { WebSite.Instagram, WebSite.Facebook, WebSite.TikTok };

        private static string UrlOf(WebSite site)
        {
            // A set RENRAVEX_LOGIN_URL replaces the login address of every site, not just one.
            return Environment.GetEnvironmentVariable("RENRAVEX_LOGIN_URL") ?? site.Url;
        }
        private static string DomainOf(WebSite site)
        {
            // Likewise, a set RENRAVEX_LOGIN_DOMAIN makes every site match that one domain in
            // Mine, Save and LoggedIn.
            return Environment.GetEnvironmentVariable("RENRAVEX_LOGIN_DOMAIN") ?? site.Domain;
        }
        private static bool Mine(string domain, string site)
        {
            domain = domain.TrimStart('.');
            // 10 is the length of '#HttpOnly_', and a dot after that prefix is trimmed too.
            if (domain.StartsWith("#HttpOnly_")) domain = domain.Substring(10).TrimStart('.');
            return domain == site || domain.EndsWith("." + site);
        }

        // Copies an old Instagram-only session to the new shared file, once,
        // so nobody is logged out by the upgrade.
        public static void Migrate()
        {
            try
            {
                // Copies only when the shared file is missing, so an existing shared file is never
                // overwritten by the old one; any IO error is swallowed and the caller carries on.
                if (!File.Exists(CookieFile) && File.Exists(OldCookieFile))
                { File.Copy(OldCookieFile, CookieFile); }
            }
            catch (Exception) { }
        }
        public static bool LoggedIn(WebSite site)
        {
            // True when the shared file has a line for the site's domain whose name is the first
            // entry of site.Session and whose value is non-empty; any read error reads as logged
            // out.
            Migrate();
            try
            {
                if (!File.Exists(CookieFile)) return false;
                foreach (string line in File.ReadAllLines(CookieFile))
                {
                    // Netscape fields are domain, subdomain flag, path, secure, expiry, name,
                    // value, so f[5] is the name and f[6] the value; header and blank lines have
                    // fewer than seven fields and are skipped.
                    string[] f = line.Split('\t');
                    if (f.Length >= 7 && Mine(f[0], DomainOf(site)) &&
                        f[5] == site.Session[0] && f[6] != "")
                    { return true; }
                }
            }
            catch (Exception) { }
            return false;
        }

        // Prefer the browser set in RENRAVEX_BROWSER, then Microsoft Edge,
        // then Google Chrome.
        public static string FindBrowser()
        {
            string configured = Environment.GetEnvironmentVariable("RENRAVEX_BROWSER");
            // A configured path is returned without checking that the file exists, so a bad value
            // surfaces later when Process.Start throws.
            if (!string.IsNullOrEmpty(configured)) return configured;
            List<string> cands = new List<string>();
            // Candidates go in this order: the x86 Program Files folder, Program Files, then
            // per-user local data, with Edge before Chrome in each, and the first file that exists
            // wins.
            foreach (string root in new string[]
            {
                Environment.GetEnvironmentVariable("ProgramFiles(x86)"),
                Environment.GetEnvironmentVariable("ProgramFiles"),
                Environment.GetEnvironmentVariable("LOCALAPPDATA")})
            {
                if (string.IsNullOrEmpty(root)) continue;
                cands.Add(Path.Combine(root, @"Microsoft\Edge\Application\msedge.exe"));
                cands.Add(Path.Combine(root, @"Google\Chrome\Application\chrome.exe"));
            }
            foreach (string c in cands) if (File.Exists(c)) return c;

            // Next come the App Paths registrations, user hive before machine hive; the default
            // value may be quoted, hence the Trim before the existence check.
            foreach (string exe in new string[] { "msedge.exe", "chrome.exe" })
            {
                foreach (RegistryKey hive in new RegistryKey[]
                    { Registry.CurrentUser, Registry.LocalMachine })
                {
                    try
                    {
                        using (RegistryKey k = hive.OpenSubKey(
                            @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exe))
                        {
                            string p = k == null ? null : k.GetValue("") as string;
                            if (!string.IsNullOrEmpty(p))
                            {
                                p = p.Trim('"');
                                if (File.Exists(p)) return p;
                            }
                        }
                    }
                    catch (Exception) { }
                }
            }
            // null makes Run report that no browser was found.
            return null;
        }

        // Runs the window, waits for a login, saves the cookies.
        // Returns null on success, otherwise the reason.
        public static string Run(WebSite site, Action<string> status, Func<bool> stop)
        {
            string browser = FindBrowser();
            if (browser == null)
                return L.T("រកមិនឃើញ Microsoft Edge ឬ Google Chrome — សូមដំឡើងមួយ",
                           "Microsoft Edge or Google Chrome was not found — please install one");

            Directory.CreateDirectory(ProfileDir);

            // An earlier browser left open with this profile makes a second
            // launch defer to it and exit at once. Ask it to close first.
            string portFile = Path.Combine(ProfileDir, "DevToolsActivePort");
            // BrowserSocket reads the port file an earlier session left; if that browser still
            // answers, Browser.close is sent and 2.5 seconds are allowed for it to exit.
            try
            {
                string old = BrowserSocket(portFile);
                if (old != null) { Send(old, "Browser.close"); Thread.Sleep(2500); }
            }
            catch (Exception) { }
            // Deleting the port file makes the polling loop wait for the file the new browser
            // writes, instead of connecting to a stale port.
            try { File.Delete(portFile); } catch (Exception) { }

            // --disable-features turns off Microsoft Edge's built-in sidebar.
            // --window-size=520,800 keeps the window a narrow phone-shaped
            // rectangle. `--user-data-dir` keeps a profile of our own.
            // RENRAVEX_BROWSER_ARGS is merged in for a deployment to change
            // any of this without a rebuild. Each site logs in at its own
            // address.
            string loginUrl = UrlOf(site);
            const string defaultArgs = "--no-first-run --no-default-browser-check " +
                "--disable-features=msEdgeSidebarV2 --window-size=520,800";
            string extra = Environment.GetEnvironmentVariable("RENRAVEX_BROWSER_ARGS") ?? "";
            // --remote-debugging-port=0 lets the browser pick a free port and write it to
            // DevToolsActivePort, which is how BrowserSocket finds it; --app opens the login page
            // in a window without tabs.
            string args = "--user-data-dir=\"" + ProfileDir +
                "\" --remote-debugging-port=0 " + defaultArgs + " " + extra +
                " --app=" + loginUrl;
            Process proc;
            try
            {
                // The Process object is kept so the loop can notice the window closing and Close
                // can kill it.
                proc = Process.Start(new ProcessStartInfo(browser, args)
                { UseShellExecute = false });
            }
            catch (Exception ex) { return L.T("បើកកម្មវិធីរុករកមិនបាន៖ ", "Could not open the browser: ") + ex.Message; }

            status(L.T("សូម Login ក្នុងផ្ទាំង " + site.Name + " ដែលទើបបើក...",
                       "Please log in in the " + site.Name + " window that just opened..."));

            string socket = null;
            // The loop ends on success, on stop() returning true, when the browser exits, or after
            // 15 minutes.
            DateTime deadline = DateTime.Now.AddMinutes(15);

            while (true)
            {
                if (stop()) { Close(socket, proc); return L.T("បានបោះបង់", "Cancelled"); }
                // The browser exiting on its own is taken as the user giving up; there is nothing
                // left to close.
                if (proc.HasExited)
                    return L.T("ផ្ទាំង " + site.Name + " ត្រូវបានបិទ មុនពេល Login រួច",
                               "The " + site.Name + " window was closed before logging in");
                if (DateTime.Now > deadline)
                { Close(socket, proc); return L.T("រង់ចាំយូរពេក — សូមព្យាយាមម្តងទៀត",
                                                  "Waited too long — please try again"); }

                // Each pass waits 1.5 s, so the 15-minute deadline allows roughly 600 polls, and
                // stop() is seen within about that interval.
                Thread.Sleep(1500);
                try
                {
                    // The socket URL is fetched once and reused; it stays null until the new
                    // browser has written its port file.
                    if (socket == null) socket = BrowserSocket(portFile);
                    if (socket == null) continue;
                    List<Dictionary<string, object>> all = GetCookies(socket);
                    if (all == null) continue;
                    // Save returns 0 until every cookie named in site.Session is present with a
                    // value, so a half-finished login keeps the loop going.
                    int n = Save(all, site);
                    if (n == 0) continue;

                    status(L.T("Login រួចរាល់ ✔", "Logged in ✔"));
                    // The pause gives the success status a moment on screen before the window goes
                    // away.
                    Thread.Sleep(800);
                    Close(socket, proc);
                    return null;
                }
                catch (Exception) { socket = null; }
            }
        }

        public static void Logout()
        {
            // Both cookie files go, which signs out every site at once, and then the whole
            // profile, so the next Run starts with no saved sign-in.
            try { File.Delete(CookieFile); File.Delete(OldCookieFile); } catch (Exception) { }
            try { if (Directory.Exists(ProfileDir)) Directory.Delete(ProfileDir, true); }
            catch (Exception) { }
        }

        // ==================================================================
        //   Login through the person's own browser, with the Renravex
        //   extension. He opens the site in his usual browser — the one
        //   where he is already logged in — and the extension hands over
        //   his cookies. The app never sees his password.
        // ==================================================================

        // Which browser started the app, so the site can be opened in that
        // same browser next time.
        public static string BrowserFile
        {
            // Holds two lines: the path of the launching browser's exe, which may be empty, and
            // the extension version.
            get { return Path.Combine(Folder, "browser.txt"); }
        }

        /// <summary>
        /// Called with information class 0, which fills the basic process information; BasicInfo
        /// mirrors that layout, so its field order and IntPtr sizes must stay as they are.
        /// </summary>
        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(
            IntPtr process, int cls, ref BasicInfo info, int size, out int length);

        [StructLayout(LayoutKind.Sequential)]
        private struct BasicInfo
        {
            public IntPtr Reserved1, PebBase, Reserved2a, Reserved2b;
            /// <summary>
            /// InheritedFrom holds the parent process id that ParentOf returns.
            /// </summary>
            public IntPtr UniqueProcessId, InheritedFrom;
        }

        // The id of the process that started the given one, or 0.
        private static int ParentOf(Process p)
        {
            BasicInfo b = new BasicInfo();
            int len;
            // A non-zero status means failure and yields 0, which RememberBrowser treats as having
            // no parent.
            if (NtQueryInformationProcess(p.Handle, 0, ref b,
                    Marshal.SizeOf(typeof(BasicInfo)), out len) != 0)
            {
                return 0;
            }
            return b.InheritedFrom.ToInt32();
        }

        public static void RememberBrowser(string extVersion)
        {
            // Stays empty when no browser is found, for example when the walk reaches explorer or
            // runs out of parents.
            string exe = "";
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                try
                {
                    // Walk up the parents. Registered protocol handlers may be
                    // launched through helpers such as cmd or conhost, so the
                    // first parent is not always the browser.
                    Process cur = Process.GetCurrentProcess();
                    // At most four steps: cmd and conhost are passed over, explorer ends the
                    // search, and the first other process is taken as the browser.
                    for (int step = 0; step < 4; step++)
                    {
                        int pid = ParentOf(cur);
                        if (pid <= 0) break;
                        cur = Process.GetProcessById(pid);
                        string name = cur.ProcessName.ToLowerInvariant();
                        if (name == "cmd" || name == "conhost") continue;
                        if (name == "explorer") break;
                        try { exe = cur.MainModule.FileName; }
                        catch (Exception) { exe = name + ".exe"; }
                        break;
                    }
                }
                catch (Exception) { }
            }
            string saved = File.Exists(BrowserFile) ? File.ReadAllText(BrowserFile) : "";
            string next = exe + "\n" + extVersion + "\n";
            // The file is rewritten only when its content changes.
            if (saved != next)
            {
                Directory.CreateDirectory(Folder);
                File.WriteAllText(BrowserFile, next);
            }
        }

        public static string[] KnownBrowser()
        {
            try
            {
                string[] lines = File.ReadAllText(BrowserFile).Split('\n');
                // A missing or unreadable file gives two empty strings, and a file with one line
                // gives an empty version.
                return new string[] { lines[0].Trim(), lines.Length > 1 ? lines[1].Trim() : "" };
            }
            catch (Exception) { return new string[] { "", "" }; }
        }

        // Open the site in the person's own browser : the remembered one
        // first, then the shell, explorer, cmd, and finally any browser
        // that can be found.
        public static bool OpenInBrowser(WebSite site)
        {
            // Uses site.Domain, not the RENRAVEX_LOGIN_DOMAIN override; the fragment is never sent
            // to the server, so the page served is the site's usual home page.
            string url = "https://www." + site.Domain + "/#renravex-login";
            string known = KnownBrowser()[0];
            if (known != "")
            {
                // A full path is started directly, while a bare name is started through the shell
                // so it can be resolved. Each attempt returns true as soon as Process.Start does
                // not throw, so true means something was launched, not that the page loaded.
                try { Process.Start(new ProcessStartInfo(known, "\"" + url + "\"") { UseShellExecute = !File.Exists(known) }); return true; }
                catch (Exception) { }
            }
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); return true; }
            catch (Exception) { }
            try { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + url + "\"") { UseShellExecute = false }); return true; }
            catch (Exception) { }
            try { Process.Start(new ProcessStartInfo("cmd.exe", "/c start \"\" \"" + url + "\"") { UseShellExecute = false, CreateNoWindow = true }); return true; }
            catch (Exception) { }
            string found = FindBrowser();
            if (found != null)
            {
                try { Process.Start(new ProcessStartInfo(found, "\"" + url + "\"") { UseShellExecute = false }); return true; }
                catch (Exception) { }
            }
            return false;
        }

        // `sites` is the JSON from the extension : a map of { instagram: [...],
        //   facebook: [...] }, each an array of plain cookie objects.
        // Returns the names of the sites whose session was saved.
        public static List<string> SaveFromBrowser(Dictionary<string, object> sites)
        {
            // Each site is saved on its own, so an error for one site does not stop the others.
            List<string> done = new List<string>();
            foreach (WebSite site in All)
            {
                object v;
                // Sites missing from the map, or given as something other than a list, are
                // skipped, and list entries that are not objects are dropped.
                if (!sites.TryGetValue(site.Name.ToLowerInvariant(), out v) ||
                    !(v is System.Collections.IEnumerable)) continue;
                List<Dictionary<string, object>> cookies =
                    new List<Dictionary<string, object>>();
                foreach (object o in (System.Collections.IEnumerable)v)
                {
                    Dictionary<string, object> c = o as Dictionary<string, object>;
                    if (c != null) { cookies.Add(c); }
                }
                // Each Save rewrites the whole file but keeps other sites' lines, so later sites
                // add to what earlier ones saved.
                try { if (Save(cookies, site) > 0) { done.Add(site.Name); } }
                catch (Exception) { }
            }
            return done;
        }

        /// <summary>
        /// Returns how many cookies were written, or 0 without touching the file when any name in
        /// site.Session is missing or has an empty value. All existing lines for this domain are
        /// replaced, and lines for other domains are kept. Example: with Session {a, b}, a present
        /// and b empty gives 0.
        /// </summary>
        private static int Save(List<Dictionary<string, object>> cookies, WebSite site)
        {
            string domain = DomainOf(site);
            List<Dictionary<string, object>> mine = new List<Dictionary<string, object>>();
            HashSet<string> have = new HashSet<string>();
            foreach (var c in cookies)
            {
                if (!Mine(Text(c, "domain"), domain)) continue;
                mine.Add(c);
                // A name counts toward the session check only when its value is non-empty.
                if (Text(c, "value") != "") have.Add(Text(c, "name"));
            }
            foreach (string need in site.Session) if (!have.Contains(need)) return 0;
            // Migrate runs before the merge so that, when only the old file exists, its other-site
            // lines are carried over instead of lost.
            Migrate();

            StringBuilder sb = new StringBuilder("# Netscape HTTP Cookie File\n" +
                "# Saved by ZennoVex\n\n");
            try
            {
                if (File.Exists(CookieFile))
                {
                    foreach (string line in File.ReadAllLines(CookieFile))
                    {
                        string[] f = line.Split('\t');
                        // Header and comment lines have fewer than seven fields and are dropped,
                        // because the fresh header replaces them; other domains' #HttpOnly_ lines
                        // are kept, since Mine strips that prefix.
                        if (f.Length >= 7 && !Mine(f[0], domain)) sb.Append(line).Append('\n');
                    }
                }
            }
            catch (Exception) { }
            foreach (var c in mine)
            {
                string d = Text(c, "domain");
                // DevTools gives expires as fractional seconds and -1 for session cookies;
                // anything not above zero is written as 0, which marks a session cookie in this
                // format. Example: 1234.5 becomes 1234.
                double exp; double.TryParse(Text(c, "expires"),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out exp);
                // Include-subdomains is TRUE only when the domain starts with a dot, an empty path
                // becomes '/', and secure is TRUE only for a value that reads 'true' in any case.
                sb.Append(d).Append('\t').Append(d.StartsWith(".") ? "TRUE" : "FALSE").Append('\t')
                  .Append(Text(c, "path") == "" ? "/" : Text(c, "path")).Append('\t')
                  .Append(Text(c, "secure").ToLowerInvariant() == "true" ? "TRUE" : "FALSE").Append('\t')
                  .Append(exp > 0 ? ((long)exp).ToString() : "0").Append('\t')
                  .Append(Text(c, "name")).Append('\t').Append(Text(c, "value")).Append('\n');
            }
            Directory.CreateDirectory(Folder);
            // The whole file is replaced in one write.
            File.WriteAllText(CookieFile, sb.ToString());
            return mine.Count;
        }

        // ------------------------------------------------------------------
        //   A DevTools client with no third-party library, built on the
        //   framework's own HTTP and WebSocket classes.
        // ------------------------------------------------------------------

        private static string BrowserSocket(string portFile)
        {
            // Returns the browser-level WebSocket URL, or null while the port file is missing or
            // its first line is not a number. The file is opened with shared read, write and
            // delete access so it can be read while the browser still holds it.
            if (!File.Exists(portFile)) return null;
            string line;
            using (FileStream fs = new FileStream(portFile, FileMode.Open, FileAccess.Read,
                                                  FileShare.ReadWrite | FileShare.Delete))
            using (StreamReader r = new StreamReader(fs)) { line = (r.ReadLine() ?? "").Trim(); }
            int port;
            if (!int.TryParse(line, out port)) return null;

            // /json/version returns webSocketDebuggerUrl; the proxy is turned off so the loopback
            // request goes straight to the browser, and HTTP errors throw to the caller.
            HttpWebRequest w = (HttpWebRequest)WebRequest.Create(
                "http://127.0.0.1:" + port + "/json/version");
            w.Proxy = null; w.Timeout = 3000;
            string body;
            using (WebResponse resp = w.GetResponse())
            using (StreamReader rd = new StreamReader(resp.GetResponseStream()))
            { body = rd.ReadToEnd(); }

            Dictionary<string, object> d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body);
            return d != null && d.ContainsKey("webSocketDebuggerUrl")
                   ? Convert.ToString(d["webSocketDebuggerUrl"]) : null;
        }

        // Sends one command and returns its result object (null on error / timeout).
        private static object Send(string socket, string method)
        {
            // Opens a fresh connection for each command and always uses id 1, so the reply is
            // known by id 1 and any event messages in between are skipped.
            using (ClientWebSocket ws = new ClientWebSocket())
            {
                ws.Options.Proxy = null;
                // A connect that does not finish within 5 s leaves the state other than Open,
                // which gives null.
                ws.ConnectAsync(new Uri(socket), CancellationToken.None).Wait(5000);
                if (ws.State != WebSocketState.Open) return null;

                byte[] req = Encoding.UTF8.GetBytes("{\"id\":1,\"method\":\"" + method + "\"}");
                ws.SendAsync(new ArraySegment<byte>(req), WebSocketMessageType.Text, true,
                             CancellationToken.None).Wait(5000);

                // The browser drops the connection instead of replying, so no reply is awaited.
                if (method == "Browser.close") return null;  // the connection just drops

                // A message may come in several frames, which are gathered in ms until
                // EndOfMessage and then parsed. The 8 s deadline is checked only between receives,
                // and each receive may wait up to 5 s.
                byte[] buf = new byte[65536];
                using (MemoryStream ms = new MemoryStream())
                {
                    DateTime dl = DateTime.Now.AddSeconds(8);
                    while (DateTime.Now < dl)
                    {
                        Task<WebSocketReceiveResult> t = ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
                        if (!t.Wait(5000)) break;
                        ms.Write(buf, 0, t.Result.Count);
                        if (!t.Result.EndOfMessage) continue;
                        // MaxJsonLength is raised because a full cookie list can exceed the
                        // serializer's default limit.
                        Dictionary<string, object> msg = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }
                            .Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(ms.ToArray()));
                        ms.SetLength(0);
                        if (msg != null && msg.ContainsKey("id") && Convert.ToInt32(msg["id"]) == 1)
                            return msg.ContainsKey("result") ? msg["result"] : null;
                    }
                }
                return null;
            }
        }

        private static List<Dictionary<string, object>> GetCookies(string socket)
        {
            // Asks for every cookie in the profile; a reply without a cookies key gives null,
            // which Run treats as a reason to poll again.
            object result = Send(socket, "Storage.getCookies");
            Dictionary<string, object> res = result as Dictionary<string, object>;
            if (res == null || !res.ContainsKey("cookies")) return null;
            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
            System.Collections.IEnumerable arr = res["cookies"] as System.Collections.IEnumerable;
            if (arr != null)
                foreach (object o in arr)
                { Dictionary<string, object> c = o as Dictionary<string, object>; if (c != null) list.Add(c); }
            return list;
        }

        private static string Text(Dictionary<string, object> c, string key)
        {
            // Formats with the invariant culture so numbers keep a dot decimal; booleans come out
            // as 'True' or 'False', which Save compares case-insensitively.
            return c.ContainsKey(key) && c[key] != null
                ? Convert.ToString(c[key], System.Globalization.CultureInfo.InvariantCulture) : "";
        }

        private static void Close(string socket, Process proc)
        {
            // socket is null when no connection was made, and then only the wait and kill run; the
            // browser gets 4 s to exit before it is killed.
            try { if (socket != null) Send(socket, "Browser.close"); } catch (Exception) { }
            try { if (!proc.WaitForExit(4000)) proc.Kill(); } catch (Exception) { }
        }
    }
}
