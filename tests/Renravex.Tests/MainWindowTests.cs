// The main window, driven through the main window's own handlers, menus and dialogs.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using Timer = System.Windows.Forms.Timer;

namespace Renravex.Tests
{
    /// <summary>
    /// Each test opens its own MainForm over a fresh folder, with a local Site that serves both the
    /// downloads and the licence api. The constructor points the licence url and the default proxy
    /// at this machine, and Dispose puts them back. Question boxes are answered by Ask and dialogs
    /// by Kit.OnDialog; menus are opened and picked through the form's private handlers.
    /// </summary>
    public class MainWindowTests : IDisposable
    {
        const string Key = "FDDM-AB12-CD34-EF56-GH78";
        /// <summary>
        /// Bin holds the explorer.exe script put first on PATH; Shell is the log that script
        /// appends its arguments to, one line per call.
        /// </summary>
        static readonly string Bin = Path.Combine(Kit.Home, "bin"), Shell = Path.Combine(Kit.Home, "explorer.log");
        // Properties, not static fields: Mono may read Store's folders while compiling a static constructor, before Kit has set them.
        static string LicenceFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZennoVex", "license.dat");
        /// <summary>
        /// Dispose deletes the language file, so no test inherits another test's choice.
        /// </summary>
        static string LanguageFile => Path.Combine(Store.Dir, "language.txt");
        /// <summary>
        /// A GUID folder per instance; Write creates it when a test needs files in it.
        /// </summary>
        readonly string dir = Path.Combine(Kit.Home, Guid.NewGuid().ToString("N"));
        readonly Site web = new Site();
        /// <summary>
        /// The proxy in force before the test, restored by Dispose.
        /// </summary>
        readonly IWebProxy proxy = WebRequest.DefaultWebProxy;
        MainForm form;
        /// <summary>
        /// The timer Open starts to close question boxes that nobody answers.
        /// </summary>
        Timer net;
        /// <summary>
        /// Counter for It: it spaces the Added times one minute apart and makes Child titles
        /// unique.
        /// </summary>
        int seq;

        static MainWindowTests()
        {
            // Touches Kit first, so its folders and environment are set before anything reads
            // them.
            Kit.Init();
            // explorer.exe stand-in on PATH: it writes down the arguments it gets
            Script(Path.Combine(Bin, "explorer.exe"), "echo \"$# $*\" >> '" + Shell + "'");
            // PATH uses the Unix ':' separator; with Bin first, the program's explorer.exe call
            // runs the script.
            Environment.SetEnvironmentVariable("PATH", Bin + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        public MainWindowTests()
        {
            ServicePointManager.DefaultConnectionLimit = 16; // as Main sets it
            // BypassOnLocal is true, so the local Site is reached directly while any other address
            // goes to port 9 on this machine.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:9", true); // nothing leaves this machine
            // The licence check asks the local Site, whose .php answers refuse every key.
            Environment.SetEnvironmentVariable("RENRAVEX_LICENSE_URL", web.Url + "api.php");
            License.Current = null;
            // Shelled counts the lines in this log, so the log must start empty.
            if (File.Exists(Shell)) File.Delete(Shell);
        }

        public void Dispose()
        {
            if (net != null) net.Dispose();
            if (form != null)
            {
                // The form's timers are stopped before disposal, so none of their ticks follows
                // it.
                Kit.Get<Timer>(form, "timer").Stop();
                Kit.Get<Timer>(form, "licenseTimer").Stop();
                form.Dispose();
            }
            foreach (Form b in Balloons()) b.Close();
            web.Dispose();
            WebRequest.DefaultWebProxy = proxy;
            License.Current = null;
            Environment.SetEnvironmentVariable("RENRAVEX_LICENSE_URL", null);
            // The licence and language files are deleted, so the next test starts without them.
            foreach (string f in new[] { LicenceFile, LanguageFile }) if (File.Exists(f)) File.Delete(f);
        }

        // ---- Background licence check and renewal reminder ----

        [Fact]
        public void RefusedLicenceCheckForgetsTheKey()
        {
            // The saved licence is active and the current one was checked just now. Opening the
            // window still runs a check, and the Site's not_found answer makes the program forget
            // the licence.
            SaveLicence();
            License.Current = Licence(30, DateTime.UtcNow);
            Assert.Equal(new[] { "License: This key is not valid — please check it" }, Ask(() => Open(), "OK"));
            Assert.Null(License.Current);
            // Forgetting rewrites the file with FDDM0 but keeps the key, which SavedKey still
            // returns.
            Assert.StartsWith("FDDM0|" + Key, File.ReadAllText(LicenceFile));
            Assert.Equal(Key, License.SavedKey());
        }

        [Fact]
        public void UnreachableLicenceServerKeepsTheKey()
        {
            SaveLicence();
            // The check is pointed at port 9 on this machine, where the test expects no server to
            // answer.
            Environment.SetEnvironmentVariable("RENRAVEX_LICENSE_URL", "http://127.0.0.1:9/api.php");
            LicenseInfo fresh = License.Current = Licence(30, DateTime.UtcNow);
            // Checked just now, so an unreachable server is no reason to warn or to drop the
            // licence.
            Assert.Empty(Ask(() => Open(), "OK"));
            Assert.Same(fresh, License.Current);
            // Last checked eight days ago, past the seven days the message names. The same failure
            // now warns, yet the licence stays current and the file stays FDDM1.
            License.Current = Licence(30, DateTime.UtcNow.AddDays(-8));
            Assert.Equal(new[] { "License: Connect to the internet to check the license (at least once every 7 days)" },
                Ask(() => { Kit.Call(form, "CheckLicense"); Kit.Wait(() => !Kit.Get<bool>(form, "checking")); }, "OK"));
            Assert.NotNull(License.Current);
            Assert.StartsWith("FDDM1|" + Key, File.ReadAllText(LicenceFile));
        }

        [Fact]
        public void RenewalReminderShowsOnceADay()
        {
            Open();
            // Two days left: a box appears, and today's date is stored, so a second call on the
            // same day shows nothing.
            License.Current = Licence(2, DateTime.UtcNow);
            Assert.Equal(new[] { "Your license ends soon: 2 days left. Renew to keep using it without interruption." },
                Ask(() => Kit.Call(form, "RemindRenew"), "Later"));
            Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), Settings.RenewReminded);
            Assert.Empty(Ask(() => Kit.Call(form, "RemindRenew"), "Later"));
        }

        [Fact]
        public void RenewalReminderWaitsForTheLastDaysAndUsesABalloonInTheTray()
        {
            Open();
            // Four days left is too early for a reminder, and nothing is stored.
            License.Current = Licence(4, DateTime.UtcNow);
            Assert.Empty(Ask(() => Kit.Call(form, "RemindRenew")));
            Assert.Null(Settings.RenewReminded);
            // Zero days left on a trial, with the window hidden: the reminder comes as a tray
            // balloon with trial wording instead of a box.
            License.Current = Licence(0, DateTime.UtcNow);
            License.Current.Customer = "Trial";
            form.Hide();
            Assert.Empty(Ask(() => Kit.Call(form, "RemindRenew")));
            Form b = Assert.Single(Balloons());
            Assert.Equal("Your free trial ends soon", Kit.Get<string>(b, "title"));
            Assert.Equal("It ends today. Buy a license to keep using ZennoVex.", Kit.Get<string>(b, "text"));
        }

        // ---- Main window ----

        [Fact]
        public void SidebarAndSearchFilterTheListAndTheHeader()
        {
            // a is a video; b is a paused song whose url alone contains holiday, in upper case; g
            // is an image album with two children that follow it in the list.
            Item a = It("Holiday clip", State.Done, Category.Video), b = It("song", State.Paused, Category.Music, web.Url + "HOLIDAY.mp3");
            Item g = It("Album", State.Done, Category.Image);
            g.Count = 2;
            Open(a, b, g, Child(g), Child(g));
            // Selects g, then switches to sidebar row 3; the switch clears the selection.
            Click(2);
            Side(3);
            Assert.False(g.Checked);
            // The image view lists g and its two children, while the header count says 2.
            Assert.Equal(Items.Skip(2), Table.Rows);
            Heading("Images", "2");
            // Row 7 lists unfinished items, which here is only the paused b.
            Side(7);
            Assert.Equal(new[] { b }, Table.Rows);
            Heading("Unfinished", "1");
            Side(0);
            Press(Keys.Control | Keys.F);
            // Search matches titles and urls regardless of case: a by its title, b by its url.
            Search.Text = "holiday";
            Assert.Equal(new[] { a, b }, Table.Rows);
            Heading("Search results", "2");
            // Escape empties the search and brings back all five rows.
            Press(Keys.Escape);
            Assert.Equal("", Search.Text);
            Assert.Equal(5, Table.Rows.Count);
            // Row 9 hides the table and shows a header with no count.
            Side(9);
            Assert.False(Table.Visible);
            Heading("Renravex services", "");
            // Typing a search from there shows the table again and moves the sidebar back to row
            // 0.
            Search.Text = "song";
            Assert.True(Table.Visible);
            Assert.Equal(0, Kit.Get<Sidebar>(form, "side").Selected);
            Assert.Equal(new[] { b }, Table.Rows);
        }

        [Fact]
        public void StatusAndSpeedLineFollowSelectionAndDownloads()
        {
            // ok finishes at once from /file/; bad gets a 404 from /missing/; slow keeps running
            // on /slow/ until the Site is disposed.
            Item ok = It("ok.txt", State.Paused, url: web.Url + "file/ok.txt"), bad = It("bad.zip", State.Done, url: web.Url + "missing/bad.zip");
            Item slow = It("slow", State.Done);
            Open(ok, bad, slow);
            Click(0);
            // The status line counts the selection.
            Assert.Equal("Selected 1", Status);
            Tool("Resume");
            Assert.True(Kit.Wait(() => ok.State == State.Done));
            Assert.Equal("✔ ok.txt", Status);
            Assert.Equal("data", File.ReadAllText(Path.Combine(dir, "ok.txt")));
            Pick(RowMenu(1), "Download again");
            Assert.True(Kit.Wait(() => bad.State == State.Failed));
            // A failure shows its reason in the status line, here the 404.
            Assert.StartsWith("Failed: ", Status);
            Assert.Contains("404", Status);
            Pick(RowMenu(2), "Download again");
            // Tick refreshes the speed line, which shows one running download and its count in
            // brackets.
            Kit.Call(form, "Tick");
            Assert.Equal("↓ ...   (1)", Speed);
            Tool("Pause all");
            Assert.True(Kit.Wait(() => Running == 0));
            // With nothing running, Tick empties the speed line.
            Kit.Call(form, "Tick");
            Assert.Equal("", Speed);
        }

        // ---- Queue control ----

        [Fact]
        public void QueueRunsUpToTheParallelLimit()
        {
            // Five queued items. The limit picked from the queue menu starts only the first three,
            // in list order.
            Item[] all = Enumerable.Range(0, 5).Select(n => It("q" + n, State.Queued)).ToArray();
            Open(all);
            Pick(Menu(() => Kit.Call(form, "QueueMenu")), "Simultaneous downloads: 3");
            Assert.Equal(3, Settings.Parallel);
            Assert.Equal(all.Take(3), Active);
            Assert.Equal(3, Running);
            // Pause all pauses the queued items as well as the running ones.
            Tool("Pause all");
            Assert.True(Kit.Wait(() => Running == 0));
            Assert.All(all, i => Assert.Equal(State.Paused, i.State));
            // With Parallel at 0, Resume all still starts one item.
            Settings.Parallel = 0; // as an edited downloads.json may hold
            Pick(Menu(() => Kit.Call(form, "QueueMenu")), "Resume all");
            Assert.Equal(new[] { all[0] }, Active);
        }

        [Fact]
        public void ResumeAndPauseChangeOnlySelectedItemsThatCan()
        {
            Item q = It("q", State.Queued), f = It("f", State.Failed), d = It("d", State.Done), p = It("p", State.Paused), other = It("other", State.Paused);
            Open(q, f, d, p, other);
            // q, f, d and p are selected; other is not and must stay as it is.
            q.Checked = f.Checked = d.Checked = p.Checked = true;
            Tool("Resume");
            // The queued and failed items start, Done stays, and the paused p is queued but not
            // yet running.
            Assert.Equal(new[] { State.Active, State.Active, State.Done, State.Queued, State.Paused }, States);
            Tool("Pause");
            Assert.True(Kit.Wait(() => Running == 0));
            // Pause turns every selected unfinished item, whether running or queued, into Paused.
            Assert.Equal(new[] { State.Paused, State.Paused, State.Done, State.Paused, State.Paused }, States);
        }

        [Fact]
        public void DownloadAgainStartsOverAndClearFinishedKeepsFiles()
        {
            string kept = Write("kept.txt");
            // done keeps a file on disk; g is an album with two children; f is a failed item with
            // a .part at 40%; old has no url.
            Item done = It("kept.txt", State.Done), g = It("album", State.Done), f = It("failed", State.Failed), old = It("old", State.Done, url: "");
            done.FilePath = kept;
            g.Count = 2;
            f.PartPath = Write("failed.part");
            f.Percent = 40;
            Open(done, g, Child(g), Child(g), f, old);
            g.Checked = f.Checked = old.Checked = true;
            // Acts from g's row menu on the selected g, f and old; done is not selected and is
            // left alone.
            Pick(RowMenu(1), "Download again");
            // g's children are removed, and old, which has no url, stays in the list as Done.
            Assert.Equal(new[] { done, g, f, old }, Items);
            // The counters are reset and Force is set, so both items start over from nothing.
            Assert.Equal(new[] { 0, 0 }, new[] { g.Count, f.Percent });
            Assert.True(g.Force && f.Force);
            Assert.Equal(new[] { State.Done, State.Active, State.Active, State.Done }, States);
            Assert.True(Kit.Wait(() => web.Asked.Count(x => x.StartsWith("/slow/failed")) == 1));
            // The empty Range in the logged request shows that f started over instead of resuming
            // its .part.
            Assert.Equal("/slow/failed ", web.Asked.Single(x => x.StartsWith("/slow/failed")));
            Pick(Menu(() => Kit.Call(form, "QueueMenu")), "Clear finished (keep files)");
            // Clear finished removes the two Done items, done and old, yet done's file stays on
            // disk.
            Assert.Equal(new[] { g, f }, Items);
            Assert.True(File.Exists(kept));
        }

        [Fact]
        public void ScheduleHoldsTheQueueUntilItsTime()
        {
            Item a = It("a", State.Paused), b = It("b", State.Paused);
            Open(a, b);
            // Two hours ahead may fall after midnight; Next works out the expected date.
            DateTime at = DateTime.Now.AddHours(2), when = Next(at);
            Schedule(d => SetTime(d, at.Hour, at.Minute));
            Assert.Equal(when, Scheduled);
            Assert.Equal("Will start at " + when.ToString("HH:mm") + " on " + when.ToString("yyyy-MM-dd"), Status);
            // Setting a time queues the paused items without starting them.
            Assert.Equal(new[] { State.Queued, State.Queued }, States);
            Kit.Call(form, "Tick");
            Assert.Equal("Starts at " + when.ToString("HH:mm"), Speed);
            // A time one second in the past makes the next Tick start the queue.
            Kit.Set(form, "scheduled", (DateTime?)DateTime.Now.AddSeconds(-1));
            Kit.Call(form, "Tick");
            Assert.Equal("Scheduled time reached, starting downloads", Status);
            Assert.Equal(new[] { State.Active, State.Active }, States);
        }

        [Fact]
        public void ScheduleRefusesABadTimeMovesAPastOneToTomorrowAndClearStartsAtOnce()
        {
            Item a = It("a", State.Paused);
            Open(a);
            DateTime past = DateTime.Now.AddMinutes(-5);
            bool warned = false;
            Schedule(d =>
            {
                // Hour 24 is refused with a message while the dialog stays open; a time five
                // minutes ago is then accepted.
                SetTime(d, 24, 0);
                warned = Kit.All(d).Any(c => c.Text == "Enter an hour 0-23 and a minute 0-59") && d.Visible;
                SetTime(d, past.Hour, past.Minute);
            });
            Assert.True(warned);
            // Five minutes ago has already passed today, so the schedule moves to tomorrow at that
            // time.
            Assert.Equal(Next(past), Scheduled);
            Assert.Equal(State.Queued, a.State);
            // Clearing the schedule starts the queued item at once.
            Schedule(d => Kit.Click(Kit.Button(d, "Clear schedule")));
            Assert.Null(Scheduled);
            Assert.Equal("Schedule cleared", Status);
            Assert.Equal(State.Active, a.State);
        }

        // ---- Row actions ----

        [Fact]
        public void OpeningAProgramAsksFirst()
        {
            string ran = Path.Combine(dir, "ran.log");
            Item p = It("setup.exe", State.Done, Category.Program);
            // setup.exe is a shell script that appends ran to this log each time it runs.
            p.FilePath = Script(Path.Combine(dir, "setup.exe"), "echo ran >> '" + ran + "'");
            Open(p);
            // Double-clicking a program warns first, and answering Don't open runs nothing.
            string asked = Ask(() => Kit.Call(Table, "OnMouseDoubleClick", Mouse(MouseButtons.Left, 0)), "Don't open").Single();
            Assert.StartsWith("Be careful: This file is a program", asked);
            Ask(() => Pick(RowMenu(0), "Open"), "Open program");
            Assert.True(Kit.Wait(() => File.Exists(ran)));
            // A short wait lets any second run append its line, so the single line proves the
            // script ran once and the refused open ran nothing.
            Thread.Sleep(300);
            Assert.Equal(new[] { "ran" }, File.ReadAllLines(ran));
        }

        [Fact]
        public void OpenFolderShowsTheFileOrTheFolder()
        {
            Item a = It("a.txt", State.Done), g = It("album", State.Done), w = It("waiting", State.Paused);
            // a has a file; the album g has c1 and c2 on disk and c3 missing; w is paused, with a
            // folder that does not exist yet.
            a.FilePath = Write("a.txt");
            g.Count = 3;
            Item c1 = Child(g), c2 = Child(g), c3 = Child(g);
            c1.FilePath = Write("c1.jpg");
            c2.FilePath = Write("c2.jpg");
            c3.FilePath = Path.Combine(dir, "gone.jpg");
            w.Folder = Path.Combine(dir, "new folder");
            Open(a, g, c1, c2, c3, w);
            Pick(RowMenu(0), "Open folder");
            // Shelled waits for each explorer call to be logged before the next one starts.
            Shelled(1);
            Pick(RowMenu(1), "Open folder");
            Shelled(2);
            // Double-clicking the unfinished w opens its folder, which then exists on disk.
            Kit.Call(Table, "OnMouseDoubleClick", Mouse(MouseButtons.Left, 5));
            Shelled(3);
            // The leading 1 is the script's argument count. A file is passed with /select, as one
            // argument and a folder by its path; for g the file is c2's.
            Assert.Equal(new[] { "1 /select," + a.FilePath, "1 /select," + c2.FilePath, "1 " + w.Folder }, File.ReadAllLines(Shell));
            Assert.True(Directory.Exists(w.Folder));
        }

        [Fact]
        public void RenameKeepsTheExtensionAndRefusesATakenName()
        {
            Item i = It("a.txt", State.Done), w = It("w", State.Paused);
            i.FilePath = Write("a.txt");
            Write("taken.txt");
            Open(i, w);
            string b = Path.Combine(dir, "b_ c.txt");
            // b: c keeps the .txt extension and has its colon turned into an underscore, with no
            // question box.
            Assert.Empty(Ask(() => Rename("b: c")));
            Assert.Equal(b, i.FilePath);
            Assert.Equal("b_ c.txt", i.Title);
            Assert.Equal(new[] { "b_ c.txt", "taken.txt" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(x => x));
            // A name already taken on disk gives a notice and leaves the file as it was.
            Assert.StartsWith("Notice: ", Ask(() => Rename("taken"), "OK").Single());
            Assert.Equal(b, i.FilePath);
            Assert.True(File.Exists(b));
            // Rename is disabled for w, which has no file.
            Assert.False(RowMenu(1).First(x => x.Text == "Rename...").Enabled);
        }

        [Fact]
        public void CopyLinkCopiesTheSelectedLinks()
        {
            Item a = It("a", State.Paused), old = It("old", State.Done, url: ""), b = It("b", State.Failed), not = It("not", State.Paused);
            Open(a, old, b, not);
            // a, old and b are selected; not is not.
            a.Checked = old.Checked = b.Checked = true;
            Clipboard.SetText("before");
            Pick(RowMenu(0), "Copy link");
            // old has no url, so only a and b are copied, one per line.
            Assert.Equal(a.Url + Environment.NewLine + b.Url, Clipboard.GetText());
        }

        [Fact]
        public void DeleteAsksAndRemovesFromTheListOrFilesToo()
        {
            Item a = It("a.txt", State.Done), g = It("album", State.Done), run = It("run", State.Paused);
            a.FilePath = Write("a.txt");
            g.Count = 1;
            Item c = Child(g);
            c.FilePath = Write("c.jpg");
            Open(a, g, c, run);
            Assert.Equal(new[] { "Remove 1 from the list?: You can keep the downloaded files or send them to the Recycle Bin." },
                Ask(() => Pick(RowMenu(0), "Delete..."), "Cancel"));
            // Cancel leaves all four items in the list.
            Assert.Equal(4, Items.Count);
            // g counts as two with its child; List only removes both and keeps the child's file.
            Assert.StartsWith("Remove 2 ", Ask(() => Pick(RowMenu(1), "Delete..."), "List only").Single());
            Assert.Equal(new[] { a, run }, Items);
            Assert.True(File.Exists(c.FilePath));
            // Under Mono there is no shell32 to recycle with: the code logs it, keeps the file and still removes the item.
            Ask(() => Pick(RowMenu(0), "Delete..."), "Delete files too");
            Assert.Equal(new[] { run }, Items);
            // The failed recycle is written to the form's log and the status line, and the file
            // stays.
            Assert.Contains("shell32.dll", Kit.Get<StringBuilder>(form, "log").ToString());
            Assert.StartsWith("Could not delete the file: ", Status);
            Assert.True(File.Exists(a.FilePath));
            Click(0);
            // run is started, so the Delete key is seen removing a running item and ending its
            // runner.
            Tool("Resume");
            Assert.Equal(1, Running);
            // The Delete key needs the table to have focus.
            Table.Focus();
            Ask(() => Press(Keys.Delete), "List only");
            Assert.Empty(Items);
            Assert.True(Kit.Wait(() => Running == 0));
        }

        [Fact]
        public void PropertiesShowTheItem()
        {
            Item f = It("bad.zip", State.Failed);
            f.Error = "boom";
            f.Size = 2048;
            Open(f);
            List<string> shown = null;
            Kit.OnDialog<PropertiesDialog>(d => shown = Kit.All(d).Select(x => x.Text).ToList());
            Pick(RowMenu(0), "Properties");
            // The error appears both in the state text and on its own, and the 2048-byte size
            // shows as 2 KB.
            foreach (string s in new[] { "Failed: boom", "2 KB", f.Added.ToString("yyyy-MM-dd HH:mm"), f.Url, dir, "boom" }) Assert.Contains(s, shown);
        }

        // ---- Settings ----

        [Fact]
        public void SettingsAreSavedAndApplied()
        {
            Item[] q = Enumerable.Range(0, 3).Select(n => It("q" + n, State.Queued)).ToArray();
            Open(q);
            // The start-with-Windows Run value exists before the options change.
            Assert.NotNull(RunKey());
            string folder = Path.Combine(dir, "elsewhere");
            Kit.OnDialog<OptionsDialog>(d =>
            {
                // The first field is the download folder.
                Kit.All(d).OfType<Field>().First().Text = folder;
                List<Select> s = Kit.All(d).OfType<Select>().ToList();
                // The first select at index 2 gives Parallel 3; the second at index 0 chooses the
                // language saved as km.
                s[0].SelectedIndex = 2;
                s[1].SelectedIndex = 0;
                // Two presses of + leave Limit at 2.
                Kit.Click(Kit.Button(d, "+"));
                Kit.Click(Kit.Button(d, "+"));
                // Every check box is flipped: Skip and start with Windows end false, and the
                // native title bar ends true.
                foreach (Check c in Kit.All(d).OfType<Check>()) c.Checked = !c.Checked;
                Kit.Click(Kit.Button(d, "Save"));
            });
            // The language change brings a restart question in the chosen language, and L.En stays
            // true until a restart.
            Assert.StartsWith("ប្តូរភាសា: ", Ask(() => Kit.Call(form, "ShowOptions"), "ពេលក្រោយ").Single());
            Assert.Equal(folder, Settings.Folder);
            Assert.Equal(new object[] { 3, 2, false, false, true }, new object[] { Settings.Parallel, Settings.Limit, Settings.Skip, Settings.StartWithWindows, Settings.NativeTitle });
            Assert.Equal("km", File.ReadAllText(LanguageFile));
            Assert.True(L.En);
            // Saving with start with Windows off removes the Run value.
            Assert.Null(RunKey());
            // Parallel 3 starts all three queued items.
            Assert.Equal(q, Active);
        }

        [Fact]
        public void SettingsCancelKeepsAllAndTitleBarChangeAsksToRestart()
        {
            Open();
            string folder = Settings.Folder;
            Kit.OnDialog<OptionsDialog>(d =>
            {
                Kit.All(d).OfType<Field>().First().Text = Path.Combine(dir, "other");
                Kit.All(d).OfType<Check>().Last().Checked = true;
                // Cancel drops both the new folder and the title bar change.
                Kit.Click(Kit.Button(d, "Cancel"));
            });
            Assert.Empty(Ask(() => Kit.Call(form, "ShowOptions")));
            Assert.Equal(folder, Settings.Folder);
            Assert.False(Settings.NativeTitle);
            Kit.OnDialog<OptionsDialog>(d =>
            {
                // A blank folder is not taken, so the old folder stays.
                Kit.All(d).OfType<Field>().First().Text = "  ";
                // − leaves Limit at 0.
                Kit.Click(Kit.Button(d, "−"));
                Kit.All(d).OfType<Check>().Last().Checked = true;
                Kit.Click(Kit.Button(d, "Save"));
            });
            // Only the title bar change asks for a restart.
            Assert.Equal(new[] { "Restart: The title bar changes after the app restarts." }, Ask(() => Kit.Call(form, "ShowOptions"), "Later"));
            Assert.Equal(folder, Settings.Folder);
            Assert.Equal(0, Settings.Limit);
            Assert.True(Settings.NativeTitle);
            // The language was not changed, so no language file is written.
            Assert.False(File.Exists(LanguageFile));
        }

        // ---- Tray ----

        [Fact]
        public void ClosingHidesToTheTrayWithTheHintOnce()
        {
            Open();
            // Closing hides the window to the tray, and the hint balloon shows once, as recorded
            // in TrayHintShown.
            form.Close();
            Assert.False(form.Visible);
            Assert.True(Settings.TrayHintShown);
            Form b = Assert.Single(Balloons());
            Assert.Equal("Still running here. Click the icon to open it, or right-click → Exit.", Kit.Get<string>(b, "text"));
            b.Close();
            Tray("Open Renravex");
            Assert.True(form.Visible);
            // A second close hides the window again without a balloon.
            form.Close();
            Assert.False(form.Visible || form.IsDisposed);
            Assert.Empty(Balloons());
            // With nothing running, Exit asks nothing and disposes the form.
            Assert.Empty(Ask(() => Tray("Exit")));
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void ExitWithDownloadsRunningAsksFirst()
        {
            Item run = It("run", State.Paused);
            Open(run);
            // Resume all makes run Active before the exit question.
            Pick(Menu(() => Kit.Call(form, "QueueMenu")), "Resume all");
            form.Hide();
            Assert.Equal(new[] { "Close the app?: Downloads are running. You can resume them next time you open the app." },
                Ask(() => Tray("Exit"), "Keep downloading"));
            Assert.True(form.Visible);
            Assert.Equal(State.Active, run.State);
            form.Close();
            Assert.False(form.Visible || form.IsDisposed);
            // Close app disposes the form and pauses the running item.
            Ask(() => Tray("Exit"), "Close app");
            Assert.True(form.IsDisposed);
            Assert.Equal(State.Paused, run.State);
        }

        // ---- Help menu ----

        [Fact]
        public void HelpMenuShowsHowToExtensionLogAndAbout()
        {
            Item bad = It("bad.zip", State.Paused, url: web.Url + "missing/bad.zip");
            Open(bad);
            // bad fails first, so the log has an entry for its url.
            Pick(Menu(() => Kit.Call(form, "QueueMenu")), "Resume all");
            Assert.True(Kit.Wait(() => bad.State == State.Failed));
            Assert.StartsWith("How to use: Add: click \"Add link\"", Ask(() => Help("How to use"), "OK").Single());
            Assert.StartsWith("Install the browser extension: Chrome or Edge:", Ask(() => Help("Install the browser extension..."), "Open the Extension folder").Single());
            Shelled(1);
            // The Extension folder is the one beside the program's executable.
            Assert.Equal("1 " + Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "Extension"), File.ReadAllText(Shell).Trim());
            string log = null;
            Kit.OnDialog<LogDialog>(d => log = Kit.All(d).OfType<Field>().First().Text);
            Help("Log");
            Assert.Contains(bad.Url + " : ", log);
            // Any versions.txt already present is kept and put back by the finally.
            string versions = Path.Combine(Engine.Tools, "versions.txt"), before = File.Exists(versions) ? File.ReadAllText(versions) : null;
            Directory.CreateDirectory(Engine.Tools);
            File.WriteAllText(versions, "yt-dlp=2025.01.01\n");
            try
            {
                // The About text ends with the yt-dlp version read from versions.txt.
                Assert.Equal("About: ZennoVex 2.8.0\nRenravex Co., Ltd.\nrenravex.example\n\nUses yt-dlp, gallery-dl, FFmpeg and Deno\nyt-dlp 2025.01.01",
                    Ask(() => Help("About"), "OK").Single());
            }
            finally { if (before == null) File.Delete(versions); else File.WriteAllText(versions, before); }
        }

        [Fact]
        public void LanguageSwitchAsksToRestart()
        {
            Open();
            // The language menu writes km and asks for a restart; L.En stays true until then.
            Assert.StartsWith("ប្តូរភាសា: ", Ask(() => Help("ភាសាខ្មែរ"), "ពេលក្រោយ").Single());
            Assert.Equal("km", File.ReadAllText(LanguageFile));
            Assert.True(L.En);
            // Switching back to English writes en.
            Help("English");
            Assert.Equal("en", File.ReadAllText(LanguageFile));
        }

        // ---- the window, as a person reaches it ----

        Data Data => Kit.Get<Data>(form, "data");
        /// <summary>
        /// These properties read the form's private fields on each use, so they always show its
        /// current state.
        /// </summary>
        Settings Settings => Data.Settings;
        List<Item> Items => Data.Items;
        Table Table => Kit.Get<Table>(form, "table");
        TextBox Search => Kit.Get<TextBox>(form, "search");
        string Status => Kit.Get<Label>(form, "status").Text;
        string Speed => Kit.Get<Label>(form, "speed").Text;
        DateTime? Scheduled => Kit.Get<DateTime?>(form, "scheduled");
        /// <summary>
        /// Downloads in progress, counted from the form's private running list.
        /// </summary>
        int Running => Kit.Get<List<Runner>>(form, "running").Count;
        State[] States => Items.Select(i => i.State).ToArray();
        /// <summary>
        /// A snapshot list of the items now Active, in list order.
        /// </summary>
        IEnumerable<Item> Active => Items.Where(i => i.State == State.Active).ToList();

        void Open(params Item[] items)
        {
            // Store.Dir must lie under Kit.Home, so no test touches the downloads of a real
            // profile.
            Assert.StartsWith(Kit.Home, Store.Dir);
            // Without the saved list, the new form holds only the given items.
            File.Delete(Path.Combine(Store.Dir, "downloads.json"));
            foreach (Form b in Balloons()) b.Close();
            // A question box nobody answers is closed after 3-6 s, so a broken test fails instead of hanging.
            var seen = new HashSet<Form>();
            net = new Timer { Interval = 3000 };
            // Each tick cancels any box already seen on the previous tick. A box that appears just
            // after a tick lives about 6 s; one that appears just before lives about 3 s.
            net.Tick += delegate { foreach (Msg m in Application.OpenForms.OfType<Msg>().Where(f => f.Visible).ToList()) if (!seen.Add(m)) m.DialogResult = DialogResult.Cancel; };
            net.Start();
            form = new MainForm();
            // The folder and items are set after the form is built and before Show.
            Settings.Folder = dir;
            Items.AddRange(items);
            form.Show();
            // Waits until startup, setup and the licence check have all finished.
            Assert.True(Kit.Wait(() => Kit.Get<bool>(form, "started") && !Kit.Get<bool>(form, "settingUp") && !Kit.Get<bool>(form, "checking")));
        }

        Item It(string title, State state, Category category = Category.Other, string url = null)
        {
            // Direct items under /slow/ by default, so they keep running. Added starts at a fixed
            // date, and each item comes one minute after the one before.
            return new Item { Title = title, Url = url ?? web.Url + "slow/" + title, State = state, Category = category, Direct = true,
                Folder = dir, Added = new DateTime(2024, 1, 1).AddMinutes(seq++) };
        }

        Item Child(Item g)
        {
            // The title takes seq before It increments it, so each child's title differs; each
            // child shares g's category and url.
            Item c = It(g.Title + seq, State.Done, g.Category, g.Url);
            c.Parent = g.Id;
            return c;
        }

        string Write(string name)
        {
            // Writes x into a file in dir and returns its path.
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, name), "x");
            return Path.Combine(dir, name);
        }

        internal static string Script(string path, string body)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A sh script, made executable with chmod.
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            Process.Start("chmod", "+x '" + path + "'").WaitForExit();
            return path;
        }

        void SaveLicence()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LicenceFile));
            // An active licence line with a far-off expiry, x in its other fields and a sig line
            // after it.
            File.WriteAllText(LicenceFile, "FDDM1|" + Key + "|x|2099-01-01|x|0|x\r\nsig\r\n");
        }

        static LicenseInfo Licence(int days, DateTime checkedAt)
        {
            // Expires is counted in days from today; Checked is the time of the last check, which
            // the licence tests set old or fresh.
            return new LicenseInfo { Key = Key, Expires = DateTime.Today.AddDays(days).ToString("yyyy-MM-dd"), Customer = "Dara", Checked = checkedAt };
        }

        void Heading(string title, string count)
        {
            Header h = Kit.Get<Header>(form, "header");
            // Joins the title and the count, so one assert shows both.
            Assert.Equal(title + "|" + count, h.Title + "|" + h.Count);
        }

        void Side(int row)
        {
            Sidebar side = Kit.Get<Sidebar>(form, "side");
            // The sidebar's private Row gives the row's rectangle, and the click lands 5 px inside
            // its top-left corner.
            Rectangle r = (Rectangle)Kit.Call(side, "Row", row);
            Kit.Call(side, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, r.X + 5, r.Y + 5, 0));
        }

        /// <summary>
        /// Rows are 46 px tall and the point is 20 px down the row: row 2 is at y = 112 and x =
        /// 100.
        /// </summary>
        static MouseEventArgs Mouse(MouseButtons b, int row) { return new MouseEventArgs(b, 1, 100, row * 46 + 20, 0); }
        void Click(int row) { Kit.Call(Table, "OnMouseDown", Mouse(MouseButtons.Left, row)); }
        /// <summary>
        /// Keys go to the form's own OnKeyDown.
        /// </summary>
        void Press(Keys k) { Kit.Call(form, "OnKeyDown", new KeyEventArgs(k)); }
        /// <summary>
        /// Clicks the first toolbar Pill with that text.
        /// </summary>
        void Tool(string text) { Kit.Click(Kit.All(form).OfType<Pill>().First(p => p.Text == text)); }
        void Help(string text) { Pick(Menu(() => Kit.Call(form, "HelpMenu")), text); }
        /// <summary>
        /// A right-click on a row opens its menu, whose entries are returned.
        /// </summary>
        List<ToolStripItem> RowMenu(int row) { return Menu(() => Kit.Call(Table, "OnMouseDown", Mouse(MouseButtons.Right, row))); }

        void Tray(string text)
        {
            // Clicks an entry of the tray icon's context menu without showing the menu.
            Kit.Get<NotifyIcon>(form, "tray").ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == text).PerformClick();
        }

        /// <summary>Opens a menu the way the program does and returns its entries, closed again.</summary>
        static List<ToolStripItem> Menu(Action open)
        {
            open();
            // ToolStripManager keeps every tool strip in a private list of weak references; the
            // last visible DarkMenu is the menu just opened.
            DarkMenu menu = Kit.Get<List<WeakReference>>(typeof(ToolStripManager), "toolstrips").Select(w => w.Target).OfType<DarkMenu>().Last(m => m.Visible);
            // The menu is closed before its entries are used; PerformClick still acts on them.
            menu.Close();
            return menu.Items.Cast<ToolStripItem>().ToList();
        }

        /// <summary>
        /// Entries may start with spaces or a check mark, which are trimmed before comparing.
        /// </summary>
        static void Pick(List<ToolStripItem> menu, string text) { menu.First(i => i.Text.TrimStart(' ', '✔') == text).PerformClick(); }

        void Rename(string name)
        {
            // The dialog handler is registered before the menu pick, because the modal dialog
            // blocks until it is answered.
            Kit.OnDialog<RenameDialog>(d => { Kit.All(d).OfType<Field>().First().Text = name; Kit.Click(Kit.Button(d, "Save")); });
            Pick(RowMenu(0), "Rename...");
        }

        void Schedule(Action<ScheduleDialog> act)
        {
            // Registered before the toolbar click, which blocks while the dialog is open.
            Kit.OnDialog(act);
            Tool("Schedule");
        }

        static void SetTime(ScheduleDialog d, int hour, int minute)
        {
            List<Field> f = Kit.All(d).OfType<Field>().ToList();
            // The first field is the hour and the second is the minute.
            f[0].Text = hour.ToString();
            f[1].Text = minute.ToString();
            Kit.Click(Kit.Button(d, "Set time"));
        }

        static DateTime Next(DateTime at)
        {
            // Today at the given time, or tomorrow if that time is not later than now: 01:00 asked
            // at 23:00 gives 01:00 tomorrow.
            DateTime t = DateTime.Today.AddHours(at.Hour).AddMinutes(at.Minute);
            return t <= DateTime.Now ? t.AddDays(1) : t;
        }

        /// <summary>
        /// Waits until the log holds exactly that many lines, one per explorer call.
        /// </summary>
        static void Shelled(int lines) { Assert.True(Kit.Wait(() => File.Exists(Shell) && File.ReadAllLines(Shell).Length == lines)); }

        static object RunKey()
        {
            // The start-with-Windows value in the current user's Run key, or null when the key or
            // the value is absent.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                return k == null ? null : k.GetValue("Renravex");
        }

        static List<Form> Balloons()
        {
            // Tray balloons are found by their type name among the visible open forms.
            return Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "BalloonWindow" && f.Visible).ToList();
        }

        /// <summary>Runs act, answering each question box with the first of answers it offers (else closing it); returns "title: text" of each.</summary>
        static List<string> Ask(Action act, params string[] answers)
        {
            var seen = new List<string>();
            var t = new Timer { Interval = 50 };
            t.Tick += delegate
            {
                // A box whose DialogResult is already set is closing, so it is neither recorded
                // nor answered twice.
                Msg m = Application.OpenForms.OfType<Msg>().FirstOrDefault(f => f.Visible && f.DialogResult == DialogResult.None);
                if (m == null) return;
                // Records the box's title and its first caption.
                seen.Add(m.Text + ": " + Kit.All(m).OfType<Caption>().First().Text);
                // Takes the first button, in the box's control order, whose text is one of
                // answers; with no match it cancels the box.
                Btn b = Kit.All(m).OfType<Btn>().FirstOrDefault(x => answers.Contains(x.Text));
                if (b != null) Kit.Click(b); else m.DialogResult = DialogResult.Cancel;
            };
            t.Start();
            // The timer ticks while act is inside a modal box's message loop, so boxes that act
            // opens are answered.
            try { act(); } finally { t.Dispose(); }
            return seen;
        }
    }

    /// <summary>The maker's server and the download sites, on this machine: /slow/ sends a little and then waits.</summary>
    sealed class Site : IDisposable
    {
        /// <summary>
        /// Released by Dispose, so slow handlers waiting on it return.
        /// </summary>
        readonly ManualResetEvent end = new ManualResetEvent(false);
        readonly Server server;
        readonly List<string> asked = new List<string>();
        public string Url { get { return server.Url; } }
        /// <summary>
        /// A copy taken under the lock, as handlers may add to the list while a test reads it.
        /// </summary>
        public string[] Asked { get { lock (asked) return asked.ToArray(); } }

        public Site() { server = new Server(Serve); }

        void Serve(HttpListenerContext c)
        {
            string path = c.Request.Url.AbsolutePath;
            // Logs the path, a space and the Range header, which is empty when absent: a plain
            // request for /slow/failed logs as /slow/failed followed by a space.
            lock (asked) asked.Add(path + " " + c.Request.Headers["Range"]);
            // .php requests get a refusal with not_found; anything else gets the four bytes data.
            byte[] body = Encoding.UTF8.GetBytes(path.EndsWith(".php") ? "{\"ok\":false,\"code\":\"not_found\"}" : "data");
            bool slow = path.StartsWith("/slow/");
            if (path.StartsWith("/missing/")) c.Response.StatusCode = 404;
            // /slow/ announces 1 << 20 = 1048576 bytes but sends four and then waits on end, so
            // the download stays running.
            c.Response.ContentLength64 = slow ? 1 << 20 : body.Length;
            c.Response.OutputStream.Write(body, 0, body.Length);
            if (slow) { c.Response.OutputStream.Flush(); end.WaitOne(); }
        }

        public void Dispose() { end.Set(); server.Dispose(); }
    }
}
