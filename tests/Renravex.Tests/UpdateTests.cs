// The app update (Updater, UpdateDialog, MainForm.CheckUpdate) and the promos (and their
// cards, as Kit.App's Startup fetched them), against the test's own maker's server.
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
        /// <summary>
        /// Web.Init runs for every test; this class has nothing to undo afterwards.
        /// </summary>
        public UpdateTests() { Web.Init(); }

        [Fact]
        public void UpdateNowDownloadsTheInstallerOrShowsTheError()
        {
            // A fresh name each run, so the first request surely gets the server's 404.
            string name = "Setup-" + Guid.NewGuid().ToString("N") + ".exe";
            byte[] setup = new byte[300000];
            // The seed 7 makes the 300000 bytes the same on every run.
            new Random(7).NextBytes(setup);
            UpdateDialog d = new UpdateDialog(new UpdateInfo { Version = "2.10.0", Notes = "Faster", Url = Web.Base + "files/" + name });
            List<string> said = new List<string>();
            Assert.Equal(DialogResult.OK, Web.Show(d, x =>
            {
                Caption status = Kit.Get<Caption>(x, "status");
                Btn go = Kit.Get<Btn>(x, "go"), later = Kit.Get<Btn>(x, "later");
                status.TextChanged += delegate { said.Add(status.Text); };

                Kit.Click(go);
                // While a download runs, both buttons are disabled, so it cannot be started twice
                // or dismissed.
                Assert.False(go.Enabled || later.Enabled);
                Assert.True(Kit.Wait(() => go.Enabled));
                // After a failure, the status shows the error and the buttons come back, and the
                // dialog stays open for another try.
                Assert.Equal("Update failed: The remote server returned an error: (404) Not Found.", status.Text);
                Assert.True(later.Enabled);
                Assert.Equal(DialogResult.None, x.DialogResult);

                Web.Page(name, r =>
                {
                    r.ContentLength64 = setup.Length;
                    // 300000 / 75000 gives four writes. The pauses between them let the status
                    // show progress between 0 and 100%.
                    for (int i = 0; i < setup.Length; i += 75000)
                    {
                        r.OutputStream.Write(setup, i, 75000);
                        r.OutputStream.Flush();
                        System.Threading.Thread.Sleep(50);
                    }
                });
                Kit.Click(go);
                // A finished download closes the dialog with OK.
                Assert.True(Kit.Wait(() => x.DialogResult == DialogResult.OK));
            }));
            try
            {
                Assert.Equal(setup, File.ReadAllBytes(d.InstallerPath));
                // At least one progress step from 1% to 99% was shown before the end.
                Assert.Contains(said, t => Regex.IsMatch(t, @"^Downloading\.\.\. [1-9][0-9]?%$"));
                Assert.Equal("Downloading... 100%", said.Last());
            }
            finally { File.Delete(d.InstallerPath); Web.Drop(name); }
        }

        [Fact]
        public void CheckUpdateFromTheMenuTellsTheOutcome()
        {
            MainForm f = Web.Main();
            // seen gets the texts of each Msg box, and updates gets those of each UpdateDialog.
            var seen = new List<List<string>>();
            var updates = new List<List<string>>();
            try
            {
                // Update dialogs are answered with Later and messages with OK.
                using (Web.Answering<UpdateDialog>(updates, "Later"))
                using (Web.Answering<Msg>(seen, "OK"))
                {
                    // The check at start is silent when there is nothing new.
                    Web.Page("update", 200, "{\"version\":\"2.8.0\"}");
                    Kit.Call(f, "CheckUpdate", false);
                    // Waits until the silent check has finished, so the next check is not started
                    // while one is still running.
                    Assert.True(Kit.Wait(() => !Kit.Get<bool>(f, "updating")));
                    Kit.Call(f, "CheckUpdate", true);
                    Assert.True(Kit.Wait(() => seen.Count == 1));
                    Assert.Equal("You have the latest version 2.8.0", seen[0][0]);

                    // Web.Down is a loopback port that was free when chosen, so nothing answers
                    // the check.
                    using (Web.Url(Web.Down))
                    {
                        Kit.Call(f, "CheckUpdate", true);
                        Assert.True(Kit.Wait(() => seen.Count == 2));
                    }
                    Assert.StartsWith("Could not check for updates — please check the internet\n\n", seen[1][0]);
                    Assert.Empty(updates);
                }
                // After the answering timers are disposed, no further message has come.
                Assert.Equal(2, seen.Count);

                // A newer version (2.10 after 2.8), its installer's address relative to the answer: Later
                // leaves the app be, unless the update is required.
                foreach (bool required in new[] { false, true })
                {
                    // 2.10.0 must count as newer than 2.8.0, which needs numbers to be compared
                    // and not text. The relative url is resolved against the server, giving
                    // Web.Base + "files/Setup.exe".
                    Web.Page("update", 200, "{\"version\":\"2.10.0\",\"notes\":\"Faster\",\"url\":\"files/Setup.exe\",\"required\":" + (required ? "true}" : "false}"));
                    List<string> texts = null;
                    UpdateInfo info = null;
                    // Kit.Exits counts app exits, so the test can see whether pressing Later ended
                    // the app.
                    int exits = Kit.Exits;
                    Kit.OnDialog<UpdateDialog>(d => { texts = Web.Texts(d); info = Kit.Get<UpdateInfo>(d, "update"); Kit.Click(Kit.Button(d, "Later")); });
                    Kit.Call(f, "CheckUpdate", false);
                    Assert.True(Kit.Wait(() => texts != null && !Kit.Get<bool>(f, "updating")));
                    Assert.Contains("New version 2.10.0 (you have 2.8.0)", texts);
                    Assert.Contains("Faster", texts);
                    Assert.Equal(Web.Base + "files/Setup.exe", info.Url);
                    Assert.Equal(required, texts.Contains("This update is required to keep using the app"));
                    // Only the required update makes Later end the app, so the count goes up by
                    // exactly one.
                    Assert.Equal(exits + (required ? 1 : 0), Kit.Exits);
                }
            }
            finally { Web.Close(f); Web.Drop("update"); }
        }

        [Fact]
        public void PromosFromTheServerFillTheServicesPageAndTheSidebarCard()
        {
            // Kit.App's Startup fetched them; entries that are not promos are left out.
            MainForm app = Kit.App;
            // The promos are fetched in the background, so the test waits for them to arrive.
            Assert.True(Kit.Wait(() => Promos.All.Any()));
            Assert.Equal(new[] { "Web shop", "Apps" }, Promos.All.Select(p => p.Title));
            // Only the first promo is meant for the sidebar card.
            Assert.Equal(new[] { "Web shop" }, Promos.ForSidebar.Select(p => p.Title));
            Sidebar side = Kit.Get<Sidebar>(app, "side");
            ServicesView page = Kit.Get<ServicesView>(app, "services");
            // Clicks 5 pixels inside sidebar row n, calling OnMouseDown through reflection.
            Action<int> pick = n =>
            {
                Rectangle row = (Rectangle)Kit.Call(side, "Row", n);
                Kit.Call(side, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, row.X + 5, row.Y + 5, 0));
            };
            app.Show();
            try
            {
                // Row 9 opens the services page.
                pick(9);
                Assert.True(page.Visible);
                // No browser here: a click puts the promo's link on the clipboard.
                Clipboard.SetText("-");
                Kit.Call(page, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 360, 20, 0));
                Assert.Equal("https://b.example/", Clipboard.GetText());
                // Painting into a bitmap makes the sidebar lay out its card, and card is read
                // after that.
                using (Bitmap b = new Bitmap(side.Width, side.Height))
                using (Graphics g = Graphics.FromImage(b))
                    Kit.Call(side, "OnPaint", new PaintEventArgs(g, side.ClientRectangle));
                Rectangle card = Kit.Get<Rectangle>(side, "card");
                Assert.False(card.IsEmpty);
                // A click inside the card copies the sidebar promo's link, which differs from the
                // link the page click copied.
                Kit.Call(side, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, card.X + 20, card.Y + 20, 0));
                Assert.Equal("https://a.example/", Clipboard.GetText());
            }
            finally
            {
                // Row 0 is picked again so the shared Kit.App is left on its first page for other
                // tests.
                pick(0);
                app.Hide();
            }
        }
    }
}
