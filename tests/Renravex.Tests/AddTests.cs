// Adding links (AddDialog, its preview through MainForm.Probe, and MainForm.AddLinks) and the site
// login (LoginDialog watching the cookie file).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Renravex.Tests
{
    public class AddTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so Web.Init runs before every test here.
        /// </summary>
        public AddTests() { Web.Init(); }

        [Fact]
        public void FindTakesEachLinkOnceInOrder()
        {
            Assert.Equal(new[] { "https://youtu.be/abc", "http://files.example/a.zip", "https://x.example/p?q=1" },
                AddDialog.Find("see https://youtu.be/abc, and\nhttp://files.example/a.zip. ftp://no.example/x " +
                               "https://youtu.be/abc (https://x.example/p?q=1) \"HTTPS://\""));
            // A null text gives an empty result rather than throwing.
            Assert.Empty(AddDialog.Find(null));
        }

        [Fact]
        public void PreviewShowsWhatYtDlpFindsForOneLink()
        {
            // The page the preview must describe; the test expects its title Clips and a count of
            // 2 videos.
            string clips = ToolTests.Page("clips", "Clips", 2);
            MainForm f = ToolTests.Main(Kit.Home);
            try
            {
                // The assertion requires that these preview steps add no items.
                Assert.Empty(Add(f, d =>
                {
                    Caption preview = Kit.Get<Caption>(d, "preview");
                    Field links = Kit.Get<Field>(d, "links");
                    // No link: the dialog says so and stays open; the next edit clears the message.
                    Kit.Click(Kit.Button(d, "Download"));
                    Assert.StartsWith("No link found", preview.Text);
                    Assert.Equal(DialogResult.None, d.DialogResult);
                    // Two links cannot be previewed as one, so the wait only expects the earlier
                    // message to clear.
                    links.Text = clips + "\r\n" + clips + "?2";
                    Assert.True(Kit.Wait(() => preview.Text == ""), preview.Text);

                    // One link: MainForm.Probe asks yt-dlp.
                    links.Text = clips;
                    // Up to 30 seconds, because the preview waits on the external yt-dlp tool.
                    Assert.True(Kit.Wait(() => preview.Text.StartsWith("Clips"), 30000), preview.Text);
                    Assert.Equal("Clips  ·  2 videos", preview.Text);
                }));
            }
            finally { Web.Close(f); }
        }

        /// <summary>Runs AddLinks with act answering its dialog; returns the items it added.</summary>
        internal static List<Item> Add(MainForm f, Action<AddDialog> act)
        {
            // The count before the call lets the method return just the new items, which it takes
            // from the end of the list.
            int before = Web.Items(f).Count;
            Exception error = null;
            // Assertions inside the dialog callback would throw inside the dialog, so the
            // exception is stored and rethrown once AddLinks returns.
            Kit.OnDialog<AddDialog>(d => { try { act(d); } catch (Exception e) { error = e; } });
            Kit.Call(f, "AddLinks", "");
            // ExceptionDispatchInfo rethrows with the original stack trace, so a failure points at
            // the assertion inside the callback.
            if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
            return Web.Items(f).Skip(before).ToList();
        }

        /// <summary>Runs AddLinks with the links typed into the dialog, the quality chosen and the button given.</summary>
        internal static List<Item> Add(MainForm f, string links, int quality, string button = "Later")
        {
            return Add(f, d =>
            {
                Kit.Get<Field>(d, "links").Text = links;
                // The tests use index 3, which gives quality "1080", and index 7, which gives
                // audio only.
                Kit.Get<Select>(d, "quality").SelectedIndex = quality;
                Kit.Click(Kit.Button(d, button));
            });
        }

        [Fact]
        public void AddLinksQueuesOneItemPerLink()
        {
            // Logging out first makes the Instagram profile later in this test ask for a login.
            InstaLogin.Logout();
            MainForm f = Web.Main();
            // A schedule holds the queue: nothing is downloaded, and the tools are not fetched.
            Kit.Set(f, "scheduled", (DateTime?)DateTime.Now.AddHours(1));
            var seen = new List<List<string>>();
            // Every Msg box is answered Cancel, and its texts are recorded in seen.
            IDisposable answer = Web.Answering<Msg>(seen, "Cancel");
            try
            {
                const string tiktok = "https://www.tiktok.com/@someone", video = "https://youtu.be/abc", song = "http://files.example/a.mp3";
                List<Item> added = Add(f, tiktok + "\n" + video + " " + song, 3);
                // A TikTok profile yields two items, a video item and then a photos item, ahead of
                // the other links in typed order.
                Assert.Equal(new[] { tiktok, tiktok, video, song }, added.Select(i => i.Url));
                Assert.Equal(new[] { Category.Video, Category.Image, Category.Video, Category.Music }, added.Select(i => i.Category).ToArray());
                Assert.True(added[1].Photos);
                Assert.True(added[3].Direct);
                // The Later button leaves every added item Paused.
                Assert.All(added, i => Assert.Equal(State.Paused, i.State));
                Assert.All(added, i => Assert.Equal("1080", i.Quality));

                // Audio only: no photos item, and music; Download queues.
                added = Add(f, tiktok + "\n" + video, 7, "Download");
                // With audio only, the TikTok profile gets no photos item, and both links become
                // music.
                Assert.Equal(new[] { Category.Music, Category.Music }, added.Select(i => i.Category).ToArray());
                Assert.All(added, i => Assert.Equal(State.Queued, i.State));

                // A profile that needs a login asks first; declining drops the whole batch.
                Assert.Empty(seen);
                // Cancelling the login question drops the whole batch, the YouTube link included.
                added = Add(f, video + "\nhttps://www.instagram.com/someone/", 3);
                Assert.Empty(added);
                Assert.StartsWith("To download a profile or page you need to log in to Instagram", seen.Single()[0]);
            }
            finally { answer.Dispose(); Web.Close(f); }
        }

        static Dictionary<string, object> Cookies(WebSite site, params string[] names)
        {
            // Builds cookies in the shape a browser sends them: the lowercased site name maps to a
            // list of cookies whose domain has a leading dot.
            return new Dictionary<string, object> { { site.Name.ToLowerInvariant(), names.Select(n => (object)new Dictionary<string, object> {
                { "domain", "." + site.Domain }, { "name", n }, { "value", "v-" + n }, { "path", "/" } }).ToList() } };
        }

        [Fact]
        public void LoginDialogClosesWhenTheSitesLoginArrives()
        {
            InstaLogin.Logout();
            // The callback runs while the dialog is open; the test needs the dialog to close
            // itself with OK.
            Assert.Equal(DialogResult.OK, Web.Show(new LoginDialog(WebSite.Instagram), x =>
            {
                // An Instagram login without all its session cookies.
                Assert.Empty(InstaLogin.SaveFromBrowser(Cookies(WebSite.Instagram, "sessionid")));
                // The condition is never true, so this just gives the dialog 2.5 seconds in which
                // it must stay open.
                Kit.Wait(() => false, 2500);
                Assert.Equal(DialogResult.None, x.DialogResult);

                // With every session cookie present, the save succeeds and returns the site name.
                Assert.Equal(new[] { "Instagram" }, InstaLogin.SaveFromBrowser(Cookies(WebSite.Instagram, "sessionid", "ds_user_id")));
                Assert.True(Kit.Wait(() => x.DialogResult == DialogResult.OK, 5000));
            }));
            // The login stays stored after the dialog has closed.
            Assert.True(InstaLogin.LoggedIn(WebSite.Instagram));
        }
    }
}
