// Job 17 (app update: Updater, UpdateDialog, MainForm.CheckUpdate) and job 19 (promos and their
// cards), against the test's own maker's server.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace Renravex.Tests
{
    public class UpdateTests
    {
        public UpdateTests() { Web.Init(); }

        [Fact]
        public void CheckFindsOnlyANewerVersion()
        {
            using (Web.Url(Web.Down)) Assert.Null(Updater.Check());
            Assert.NotEqual("", Updater.LastError);

            Web.Page("update", 200, "{\"version\":\"2.8.0\",\"notes\":\"\",\"url\":\"Setup.exe\"}");
            Assert.Null(Updater.Check());
            Assert.Equal("", Updater.LastError);

            Web.Page("update", 200, "{\"version\":\"2.10.0\",\"notes\":\"Faster\",\"url\":\"files/Setup.exe\",\"required\":true}");
            UpdateInfo u = Updater.Check();
            Assert.Equal(new object[] { "2.10.0", "Faster", Web.Base + "files/Setup.exe", true }, new object[] { u.Version, u.Notes, u.Url, u.Required });
            Assert.Equal("", Updater.LastError);
        }

        [Fact]
        public void UpdateNowDownloadsTheInstallerOrShowsTheError()
        {
            string name = "Setup-" + Guid.NewGuid().ToString("N") + ".exe";
            byte[] setup = new byte[300000];
            new Random(7).NextBytes(setup);
            UpdateDialog d = new UpdateDialog(new UpdateInfo { Version = "2.10.0", Notes = "Faster", Url = Web.Base + "files/" + name });
            List<string> said = new List<string>();
            Assert.Equal(DialogResult.OK, Web.Show(d, x =>
            {
                Caption status = Kit.Get<Caption>(x, "status");
                Btn go = Kit.Get<Btn>(x, "go"), later = Kit.Get<Btn>(x, "later");
                status.TextChanged += delegate { said.Add(status.Text); };

                Kit.Click(go);
                Assert.False(go.Enabled || later.Enabled);
                Assert.True(Kit.Wait(() => go.Enabled));
                Assert.Equal("Update failed: The remote server returned an error: (404) Not Found.", status.Text);
                Assert.True(later.Enabled);
                Assert.Equal(DialogResult.None, x.DialogResult);

                Web.Page(name, r =>
                {
                    r.ContentLength64 = setup.Length;
                    for (int i = 0; i < setup.Length; i += 75000)
                    {
                        r.OutputStream.Write(setup, i, 75000);
                        r.OutputStream.Flush();
                        System.Threading.Thread.Sleep(50);
                    }
                });
                Kit.Click(go);
                Assert.True(Kit.Wait(() => x.DialogResult == DialogResult.OK));
            }));
            try
            {
                Assert.Equal(setup, File.ReadAllBytes(d.InstallerPath));
                Assert.Contains(said, t => Regex.IsMatch(t, @"^Downloading\.\.\. [1-9][0-9]?%$"));
                Assert.Equal("Downloading... 100%", said.Last());
            }
            finally { File.Delete(d.InstallerPath); Web.Drop(name); }
        }

        [Fact]
        public void CheckUpdateFromTheMenuTellsTheOutcome()
        {
            MainForm f = Web.Main();
            var seen = new List<List<string>>();
            var updates = new List<List<string>>();
            try
            {
                using (Web.Answering<UpdateDialog>(updates, "Later"))
                using (Web.Answering<Msg>(seen, "OK"))
                {
                    // The check at start is silent when there is nothing new.
                    Web.Page("update", 200, "{\"version\":\"2.8.0\"}");
                    Kit.Call(f, "CheckUpdate", false);
                    Assert.True(Kit.Wait(() => !Kit.Get<bool>(f, "updating")));
                    Kit.Call(f, "CheckUpdate", true);
                    Assert.True(Kit.Wait(() => seen.Count == 1));
                    Assert.Equal("You have the latest version 2.8.0", seen[0][0]);

                    using (Web.Url(Web.Down))
                    {
                        Kit.Call(f, "CheckUpdate", true);
                        Assert.True(Kit.Wait(() => seen.Count == 2));
                    }
                    Assert.StartsWith("Could not check for updates — please check the internet\n\n", seen[1][0]);
                    Assert.Empty(updates);

                    // A newer version that is not required: the update dialog, and Later leaves the app be.
                    Web.Page("update", 200, "{\"version\":\"2.9.1\",\"notes\":\"New\",\"url\":\"Setup.exe\"}");
                    Kit.Call(f, "CheckUpdate", false);
                    Assert.True(Kit.Wait(() => updates.Count == 1 && !Kit.Get<bool>(f, "updating")));
                    Assert.Contains("New version 2.9.1 (you have 2.8.0)", updates[0]);
                    Assert.Contains("New", updates[0]);
                    Assert.False(f.IsDisposed);
                }
                Assert.Equal(2, seen.Count);
            }
            finally { Web.Close(f); }
        }

        [Fact]
        public void PromosAreFetchedAndACardClickOpensItsLink()
        {
            ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();
            int changed = 0, asked = 0;
            Action count = () => changed++;
            Promos.Changed += count;
            try
            {
                // A failed fetch leaves the list empty and raises nothing.
                Web.Page("promos", r => { asked++; Web.Send(r, 500, "error"); });
                Promos.Start(posted.Enqueue);
                Assert.True(Kit.Wait(() => asked == 1));
                Kit.Wait(() => false, 500);
                Assert.Empty(posted);
                Assert.Empty(Promos.All);

                Web.Page("promos", 200, "{\"promos\":[" +
                    "{\"title\":\"Web shop\",\"text\":\"Sites\",\"url\":\"https://a.example/\",\"sidebar\":true}," +
                    "\"not a promo\"," +
                    "{\"title\":\"Apps\",\"url\":\"https://b.example/\",\"sidebar\":\"yes\"}]}");
                Promos.Start(posted.Enqueue);
                Assert.True(Kit.Wait(() => posted.Count == 1));
                Assert.Equal(0, changed);
                Action post;
                posted.TryDequeue(out post);
                post();
                Assert.Equal(1, changed);
                Assert.Equal(new[] { "Web shop", "Apps" }, Promos.All.Select(p => p.Title));
                Assert.Equal(new[] { "Web shop" }, Promos.ForSidebar.Select(p => p.Title));

                // No browser here: a click puts the promo's link on the clipboard.
                using (ServicesView page = new ServicesView { Size = new Size(800, 600) })
                {
                    Clipboard.SetText("-");
                    Kit.Call(page, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 360, 20, 0));
                    Assert.Equal("https://b.example/", Clipboard.GetText());
                }
                using (Sidebar side = new Sidebar { Size = new Size(224, 700) })
                using (Bitmap b = new Bitmap(224, 700))
                using (Graphics g = Graphics.FromImage(b))
                {
                    Kit.Call(side, "OnPaint", new PaintEventArgs(g, new Rectangle(0, 0, 224, 700)));
                    Rectangle card = Kit.Get<Rectangle>(side, "card");
                    Assert.False(card.IsEmpty);
                    Kit.Call(side, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, card.X + 20, card.Y + 20, 0));
                    Assert.Equal("https://a.example/", Clipboard.GetText());
                }
            }
            finally { Promos.Changed -= count; Web.Drop("promos"); }
        }
    }
}
