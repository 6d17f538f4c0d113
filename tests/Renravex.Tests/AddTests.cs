// Job 5 (add links: AddDialog and MainForm.AddLinks) and job 11 (site login: LoginDialog watching
// the cookie file).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Renravex.Tests
{
    public class AddTests
    {
        public AddTests() { Web.Init(); }

        [Fact]
        public void FindTakesEachLinkOnceInOrder()
        {
            Assert.Equal(new[] { "https://youtu.be/abc", "http://files.example/a.zip", "https://x.example/p?q=1" },
                AddDialog.Find("see https://youtu.be/abc, and\nhttp://files.example/a.zip. ftp://no.example/x " +
                               "https://youtu.be/abc (https://x.example/p?q=1) \"HTTPS://\""));
            Assert.Empty(AddDialog.Find(null));
        }

        [Fact]
        public void PreviewShowsTheProbesAnswerForOneLink()
        {
            var asked = new List<Tuple<string, string, bool, Action<MediaInfo, string>>>();
            Func<string, string, bool, Action<MediaInfo, string>, bool> probe = (url, quality, playlist, done) =>
            {
                asked.Add(Tuple.Create(url, quality, playlist, done));
                return true;
            };
            Web.Show(new AddDialog("https://youtu.be/abc", Kit.Home, probe), d =>
            {
                Caption preview = Kit.Get<Caption>(d, "preview");
                Assert.True(Kit.Wait(() => asked.Count == 1));
                Assert.Equal(Tuple.Create("https://youtu.be/abc", "1080", false), Tuple.Create(asked[0].Item1, asked[0].Item2, asked[0].Item3));
                Assert.Equal("Checking the link...", preview.Text);
                asked[0].Item4(new MediaInfo { Title = "Clip", Count = 3, Heights = { 1080, 720 } }, null);
                Assert.Equal("Clip  ·  3 videos  ·  1080p, 720p", preview.Text);

                // Another quality asks again; the older answer is dropped.
                Kit.Get<Select>(d, "quality").SelectedIndex = 7;
                Assert.Equal(2, asked.Count);
                Assert.Equal("mp3", asked[1].Item2);
                asked[0].Item4(new MediaInfo { Title = "Old" }, null);
                Assert.Equal("Checking the link...", preview.Text);
                asked[1].Item4(null, "Unsupported URL");
                Assert.Equal("Unsupported URL", preview.Text);

                // Two links: nothing to preview.
                Kit.Get<Field>(d, "links").Text = "https://youtu.be/abc\r\nhttps://youtu.be/def";
                Assert.True(Kit.Wait(() => preview.Text == ""));
                Assert.Equal(2, asked.Count);

                // No link: the dialog says so and stays open.
                Kit.Get<Field>(d, "links").Text = "nothing here";
                Kit.Click(Kit.Button(d, "Download"));
                Assert.StartsWith("No link found", preview.Text);
                Assert.Equal(DialogResult.None, d.DialogResult);
            });
        }

        /// <summary>Runs AddLinks with the links typed into the dialog, the quality chosen and the button given.</summary>
        static List<Item> Add(MainForm f, string links, int quality, string button = "Later")
        {
            int before = Web.Items(f).Count;
            Exception error = null;
            Kit.OnDialog<AddDialog>(d =>
            {
                try
                {
                    Kit.Get<Field>(d, "links").Text = links;
                    Kit.Get<Select>(d, "quality").SelectedIndex = quality;
                    Kit.Click(Kit.Button(d, button));
                }
                catch (Exception e) { error = e; }
            });
            Kit.Call(f, "AddLinks", "");
            Assert.Null(error);
            return Web.Items(f).Skip(before).ToList();
        }

        [Fact]
        public void AddLinksQueuesOneItemPerLink()
        {
            InstaLogin.Logout();
            MainForm f = Web.Main();
            // A schedule holds the queue: nothing is downloaded, and the tools are not fetched.
            Web.Poke(f, "scheduled", (DateTime?)DateTime.Now.AddHours(1));
            var seen = new List<List<string>>();
            IDisposable answer = Web.Answering<Msg>(seen, "Cancel");
            try
            {
                const string tiktok = "https://www.tiktok.com/@someone", video = "https://youtu.be/abc", song = "http://files.example/a.mp3";
                List<Item> added = Add(f, tiktok + "\n" + video + " " + song, 3);
                Assert.Equal(new[] { tiktok, tiktok, video, song }, added.Select(i => i.Url));
                Assert.Equal(new[] { Category.Video, Category.Image, Category.Video, Category.Music }, added.Select(i => i.Category).ToArray());
                Assert.True(added[1].Photos);
                Assert.True(added[3].Direct);
                Assert.All(added, i => Assert.Equal(State.Paused, i.State));
                Assert.All(added, i => Assert.Equal("1080", i.Quality));

                // Audio only: no photos item, and music; Download queues.
                added = Add(f, tiktok + "\n" + video, 7, "Download");
                Assert.Equal(new[] { Category.Music, Category.Music }, added.Select(i => i.Category).ToArray());
                Assert.All(added, i => Assert.Equal(State.Queued, i.State));

                // A profile that needs a login asks first; declining drops the whole batch.
                Assert.Empty(seen);
                added = Add(f, video + "\nhttps://www.instagram.com/someone/", 3);
                Assert.Empty(added);
                Assert.StartsWith("To download a profile or page you need to log in to Instagram", seen.Single()[0]);
            }
            finally { answer.Dispose(); Web.Close(f); }
        }

        static Dictionary<string, object> Cookies(WebSite site, params string[] names)
        {
            return new Dictionary<string, object> { { site.Name.ToLowerInvariant(), names.Select(n => (object)new Dictionary<string, object> {
                { "domain", "." + site.Domain }, { "name", n }, { "value", "v-" + n }, { "path", "/" } }).ToList() } };
        }

        [Fact]
        public void LoginDialogClosesWhenTheSitesLoginArrives()
        {
            InstaLogin.Logout();
            Assert.Equal(DialogResult.OK, Web.Show(new LoginDialog(WebSite.Instagram), x =>
            {
                // Another site's login, and an Instagram one without all its session cookies.
                Assert.Equal(new[] { "Facebook" }, InstaLogin.SaveFromBrowser(Cookies(WebSite.Facebook, "c_user", "xs")));
                Assert.Empty(InstaLogin.SaveFromBrowser(Cookies(WebSite.Instagram, "sessionid")));
                Kit.Wait(() => false, 2500);
                Assert.Equal(DialogResult.None, x.DialogResult);

                Assert.Equal(new[] { "Instagram" }, InstaLogin.SaveFromBrowser(Cookies(WebSite.Instagram, "sessionid", "ds_user_id")));
                Assert.True(Kit.Wait(() => x.DialogResult == DialogResult.OK, 5000));
            }));
            Assert.True(InstaLogin.LoggedIn(WebSite.Instagram) && InstaLogin.LoggedIn(WebSite.Facebook));
        }
    }
}
