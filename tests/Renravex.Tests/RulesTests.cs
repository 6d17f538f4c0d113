// The rules the downloads and the licence gate rest on: link patterns, tool command quoting, probe parsing, file names,
// licence answers and the site cookie file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace Renravex.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// xUnit builds a new instance for every fact, so this setup runs before each test method,
        /// not once for the class.
        /// </summary>
        public RulesTests() { Kit.Init(); L.En = true; }

        [Fact]
        public void Engine_LinkPatterns()
        {
            // These four links are reused below, so each one is checked by the site-specific
            // matchers as well as by IsGallery and LoginSite.
            string insta = "https://www.instagram.com/someone", fb = "https://www.facebook.com/somepage",
                tiktok = "https://www.tiktok.com/@some.one", photo = "https://www.tiktok.com/@some.one/photo/7412";
            // A profile still counts with a query string or a trailing /reels/ tab. The handle
            // "pablo" begins with p, so the /p/ post prefix must match only as a whole path
            // segment.
            foreach (string u in new[] { insta, "https://instagram.com/some.one/?hl=en", "https://www.instagram.com/someone/reels/", "https://www.instagram.com/pablo" })
                Assert.True(Engine.IsInstagramProfile(u), u);
            // Single posts, reels, explore and a profile's tagged tab are not profiles.
            foreach (string u in new[] { "https://www.instagram.com/p/ABC/", "https://www.instagram.com/reel/xyz", "https://www.instagram.com/explore", "https://www.instagram.com/someone/tagged/" })
                Assert.False(Engine.IsInstagramProfile(u), u);
            foreach (string u in new[] { fb, "https://m.facebook.com/people/Some-Name/1000/", "https://www.facebook.com/media/set/?set=a.1", "https://www.facebook.com/groups/abc/media" })
                Assert.True(Engine.IsFacebookGallery(u), u);
            // The bare home page, watch links, a page's videos tab, a group without /media, reels,
            // a host that only ends in facebook.com, and null are all rejected.
            foreach (string u in new[] { "https://www.facebook.com/", "https://www.facebook.com/?ref=x", "https://www.facebook.com/watch?v=1", "https://www.facebook.com/somepage/videos/123",
                "https://www.facebook.com/groups/abc/", "https://www.facebook.com/reel/1", "https://notfacebook.com/page", null })
                Assert.False(Engine.IsFacebookGallery(u), u);
            // A TikTok profile with a query string is accepted. A photo post and a video post are
            // not profiles, and of the two only the photo post is a photo.
            Assert.True(Engine.IsTikTokProfile(tiktok + "/?lang=en"));
            Assert.False(Engine.IsTikTokProfile(photo));
            Assert.False(Engine.IsTikTokProfile("https://www.tiktok.com/@a/video/1"));
            Assert.True(Engine.IsTikTokPhoto(photo));
            Assert.False(Engine.IsTikTokPhoto("https://www.tiktok.com/@a/video/1"));

            // Judged by link alone, a TikTok profile is not a gallery, while the Instagram
            // profile, the Facebook page and the TikTok photo post are.
            Assert.Equal(new[] { true, true, true, false, false }, new[] { insta, fb, photo, tiktok, "https://youtu.be/x" }.Select(u => Engine.IsGallery(u)));
            // The Item overload lets the Photos flag turn a TikTok profile into a gallery; without
            // the flag it stays a plain link.
            Assert.True(Engine.IsGallery(new Item { Url = tiktok, Photos = true }));
            Assert.False(Engine.IsGallery(new Item { Url = tiktok }));

            // LoginSite names a site only for the gallery-type links tried here: it gives null for
            // an Instagram post and for a TikTok profile.
            Assert.Same(WebSite.Instagram, Engine.LoginSite(insta));
            Assert.Same(WebSite.Facebook, Engine.LoginSite(fb));
            Assert.Null(Engine.LoginSite("https://www.instagram.com/p/ABC/"));
            Assert.Null(Engine.LoginSite(tiktok));
            // SiteOf goes by host alone, so any Instagram link maps to Instagram. fb.watch maps to
            // Facebook, the host is matched without regard to case, and null yields null.
            Assert.Same(WebSite.Instagram, Engine.SiteOf("https://www.instagram.com/p/ABC/"));
            Assert.Same(WebSite.Facebook, Engine.SiteOf("https://fb.watch/x"));
            Assert.Same(WebSite.TikTok, Engine.SiteOf("https://www.TikTok.com/@a"));
            Assert.Null(Engine.SiteOf("https://youtu.be/x"));
            Assert.Null(Engine.SiteOf(null));
        }

        [Fact]
        public void Engine_QuoteFollowsTheWindowsCommandLineRules()
        {
            // An empty argument must still become a quoted pair, or the tool would lose the
            // argument altogether.
            Assert.Equal("\"\"", Engine.Quote(""));
            Assert.Equal("\"a b\"", Engine.Quote("a b"));
            // A trailing backslash is doubled so it cannot escape the closing quote: C:\dir\sub\
            // becomes "C:\dir\sub\\".
            Assert.Equal(@"""C:\dir\sub\\""", Engine.Quote(@"C:\dir\sub\"));
            Assert.Equal(@"""say \""hi\""""", Engine.Quote("say \"hi\""));
            // Backslashes that come right before a quote are doubled and the quote is escaped:
            // a\"b becomes "a\\\"b". Backslashes elsewhere, as in the UNC path on the next line,
            // stay as they are.
            Assert.Equal(@"""a\\\""b""", Engine.Quote("a\\\"b"));
            Assert.Equal(@"""\\host\share""", Engine.Quote(@"\\host\share"));
        }

        [Fact]
        public void Engine_ParseReadsTitleEntriesAndVideoHeights()
        {
            // Traced through, the result is 1080 and 720. The vp9 720 is not counted twice, vcodec
            // "none" entries are skipped, the 854x480 entry gives 480 from its smaller side, and
            // the 160x90 entry, the null height and the non-object "junk" add nothing. Heights
            // come out distinct and largest first, and Count is the number of entries.
            MediaInfo m = Engine.Parse(@"{""title"":""Clip"",""entries"":[{},{},{}],""formats"":[
                {""height"":720,""width"":1280,""vcodec"":""avc1""}, {""height"":1080,""width"":1920,""vcodec"":""avc1""},
                {""height"":720,""width"":1280,""vcodec"":""vp9""}, {""height"":360,""vcodec"":""none""},
                {""vcodec"":""none"",""acodec"":""opus""}, {""height"":854,""width"":480}, {""height"":90,""width"":160},
                {""height"":null}, ""junk""]}");
            Assert.Equal("Clip", m.Title);
            Assert.Equal(3, m.Count);
            Assert.Equal(new[] { 1080, 720, 480 }, m.Heights);
            // When entries and formats are both missing, Count is zero and Heights is an empty
            // array rather than null.
            m = Engine.Parse("{\"title\":\"Solo\"}");
            Assert.Equal(0, m.Count);
            Assert.Empty(m.Heights);
        }

        [Fact]
        public void Files_CategoryAndDirectLinks()
        {
            // Extensions match without regard to case, even after a directory path. An unknown
            // extension, no extension at all, and null each fall to Other.
            Assert.Equal("Video Music Image Document Program Archive Other Other Other",
                string.Join(" ", new[] { "a.MP4", "b.opus", "c.jpeg", "d.csv", "e.apk", "/x/f.7z", "g.xyz", "noext", null }.Select(Files.CategoryOf)));
            // Only the path's last segment decides, so a query string or a host given as an IP
            // with a port does not stop a match.
            foreach (string u in new[] { "https://cdn.example.com/a/file.ZIP?token=1", "http://127.0.0.1:8000/song.mp3" })
                Assert.True(Files.IsDirectLink(u), u);
            // Rejected are a web page, a path with no extension, a dot in a middle segment, media
            // files on the video-site hosts, a bare file name, the empty string and null.
            foreach (string u in new[] { "https://example.com/page.html", "https://example.com/download", "https://example.com/v1.2/watch",
                "https://www.youtube.com/x.mp4", "https://v16.tiktok.com/x.mp4", "https://scontent.instagram.com/a.jpg", "a.zip", "", null })
                Assert.False(Files.IsDirectLink(u), u);
        }

        [Fact]
        public void Files_SafeAndUniqueNames()
        {
            // Surrounding spaces and trailing dots are trimmed; a name made only of dots falls
            // back to "download".
            Assert.Equal("name", Files.SafeName("  name. . "));
            Assert.Equal("download", Files.SafeName("..."));
            // A 204-character name is cut to 150 characters with the extension kept at the end.
            string longName = Files.SafeName(new string('x', 200) + ".mp4");
            Assert.Equal(150, longName.Length);
            Assert.EndsWith("x.mp4", longName);

            // A name whose .part is still there is taken too.
            string dir = Path.Combine(Kit.Home, "unique-" + Guid.NewGuid().ToString("N"));
            // A fresh GUID directory under Kit.Home keeps earlier runs from taking names.
            Directory.CreateDirectory(dir);
            string a = Path.Combine(dir, "a.mp4");
            // Only a.mp4.part exists, yet Unique skips a.mp4, and numbering starts at (2).
            File.WriteAllText(a + ".part", "");
            Assert.Equal(Path.Combine(dir, "a (2).mp4"), Files.Unique(a));
        }

        [Fact]
        public void License_KeysDaysLeftProblemsAndRefusals()
        {
            // The malformed keys and null must each normalize to the empty string.
            foreach (string k in new[] { "FDDM-AB12-CD34-EF56-GH78-9", "XDDM-AB12-CD34-EF56-GH78", null })
                Assert.Equal("", License.NormalizeKey(k));
            Func<string, int> days = e => License.DaysLeft(new LicenseInfo { Expires = e });
            // A licence that expired four days ago reports 0 days left, not a negative count. An
            // unreadable date or null gives -1.
            Assert.Equal(0, days(DateTime.Today.AddDays(-4).ToString("yyyy-MM-dd")));
            Assert.Equal(-1, days("12/31/2099"));
            Assert.Equal(-1, days(null));

            // An empty expiry checked six days ago has no problem. An expiry of yesterday reports
            // the same text as Explain("expired").
            Assert.Null(License.Problem(new LicenseInfo { Expires = "", Checked = DateTime.UtcNow.AddDays(-6) }));
            Assert.Equal(License.Explain("expired"), License.Problem(new LicenseInfo { Expires = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"), Checked = DateTime.UtcNow }));
            // A null code is explained the same way as server_error.
            Assert.Equal(License.Explain("server_error"), License.Explain(null));

            string[] refused = { "not_found", "revoked", "expired", "other_machine", "not_activated", "trial_used", "trial_off" };
            // Only these codes are refusals. Transport and server failures and null are not, and
            // Ok = true overrides any code.
            Assert.All(refused, c => Assert.True(new LicenseAnswer { Code = c }.Refused, c));
            Assert.All(new[] { "offline", "ssl", "blocked", "bad_request", "bad_signature", "server_error", null }, c => Assert.False(new LicenseAnswer { Code = c }.Refused, c));
            Assert.False(new LicenseAnswer { Ok = true, Code = "expired" }.Refused);
        }

        [Fact]
        public void InstaLogin_CookieFileFromTheBrowserAndTheOldFile()
        {
            Environment.SetEnvironmentVariable("RENRAVEX_LOGIN_DOMAIN", null);
            // The test starts with no current cookie file and an old one in Netscape format
            // (domain, subdomain flag, path, secure, expiry, name, value) that holds an Instagram
            // session and a line for another domain.
            File.Delete(InstaLogin.CookieFile);
            Directory.CreateDirectory(Path.GetDirectoryName(InstaLogin.OldCookieFile));
            File.WriteAllText(InstaLogin.OldCookieFile, ".instagram.com\tTRUE\t/\tTRUE\t0\tsessionid\told\n.other.org\tTRUE\t/\tFALSE\t0\tk\tv\n");
            try
            {
                Assert.False(InstaLogin.LoggedIn(WebSite.Facebook));
                Assert.True(InstaLogin.LoggedIn(WebSite.Instagram));
                // The first LoggedIn call has copied the old file over unchanged.
                Assert.Equal(File.ReadAllText(InstaLogin.OldCookieFile), File.ReadAllText(InstaLogin.CookieFile));
                File.WriteAllText(InstaLogin.OldCookieFile, "");
                // Emptying the old file and migrating again leaves the current file untouched, so
                // an existing file is not overwritten.
                InstaLogin.Migrate();
                Assert.NotEqual("", File.ReadAllText(InstaLogin.CookieFile));

                Func<string, List<string>> save = s => InstaLogin.SaveFromBrowser((Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(s));
                // Only Instagram is reported. The Facebook xs value is empty, the TikTok value is
                // not a list, and the .evilinstagram.com cookie is dropped.
                Assert.Equal(new[] { "Instagram" }, save(@"{
                    ""instagram"": [ {""domain"":"".instagram.com"",""name"":""sessionid"",""value"":""new"",""path"":"""",""secure"":true,""expires"":1234.5},
                                   {""domain"":""www.instagram.com"",""name"":""ds_user_id"",""value"":""42"",""path"":""/a"",""secure"":false,""expires"":-1},
                                   {""domain"":"".evilinstagram.com"",""name"":""x"",""value"":""y""} ],
                    ""facebook"": [ {""domain"":"".facebook.com"",""name"":""c_user"",""value"":""1""}, {""domain"":"".facebook.com"",""name"":""xs"",""value"":""""} ],
                    ""tiktok"": ""not a list"" }"));
                // The other-domain line survives. The old sessionid is replaced, 1234.5 is cut to
                // 1234, -1 becomes 0, an empty path becomes /, and a domain without a leading dot
                // gets FALSE as its subdomain flag.
                Assert.Equal(new[] {
                    ".other.org\tTRUE\t/\tFALSE\t0\tk\tv",
                    ".instagram.com\tTRUE\t/\tTRUE\t1234\tsessionid\tnew",
                    "www.instagram.com\tFALSE\t/a\tFALSE\t0\tds_user_id\t42" },
                    File.ReadAllLines(InstaLogin.CookieFile).Where(l => l != "" && !l.StartsWith("# ")));
                Assert.False(InstaLogin.LoggedIn(WebSite.Facebook));

                // Once c_user and xs both have values Facebook is saved, and the earlier Instagram
                // cookies are still there afterwards.
                Assert.Equal(new[] { "Facebook" }, save(@"{""facebook"": [ {""domain"":"".facebook.com"",""name"":""c_user"",""value"":""1""}, {""domain"":"".facebook.com"",""name"":""xs"",""value"":""2""} ]}"));
                Assert.True(InstaLogin.LoggedIn(WebSite.Facebook));
                Assert.True(InstaLogin.LoggedIn(WebSite.Instagram));
                Assert.False(InstaLogin.LoggedIn(WebSite.TikTok));
            }
            finally { File.Delete(InstaLogin.CookieFile); File.Delete(InstaLogin.OldCookieFile); }
        }
    }
}
