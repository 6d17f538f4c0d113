// Site and gallery downloads: links added through MainForm.AddLinks, which Pump hands to a
// Runner running the real yt-dlp of Engine.Tools on pages of the tests' own server; only gallery-dl,
// whose sites are out of reach, is a stand-in. Tool setup on the real tools.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Renravex.Tests
{
    /// <summary>
    /// Dispose puts back versions.txt in Engine.Tools, which the Setup tests overwrite.
    /// </summary>
    public class ToolTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own download folder under Kit.Home, so expected file paths
        /// never meet another test's files.
        /// </summary>
        readonly string dir = Path.Combine(Kit.Home, "tool-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// kept holds the versions.txt text read in the constructor, so Dispose can restore it.
        /// </summary>
        readonly string versions = Path.Combine(Engine.Tools, "versions.txt"), kept;

        /// <summary>
        /// Web.Init also runs Kit.Init and points the licence address at the tests' server.
        /// </summary>
        public ToolTests() { Kit.Init(); Web.Init(); kept = File.ReadAllText(versions); }

        public void Dispose() { File.WriteAllText(versions, kept); }

        /// <summary>
        /// Waits for the process to exit, so the file it makes exists when Exec returns.
        /// </summary>
        static void Exec(string file, string args) { using (Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false })) p.WaitForExit(); }

        static void Serve(string name, string type, byte[] body)
        {
            // The length is set before the body is written, so the response is sent with a fixed
            // length.
            Web.Page(name, r => { r.ContentType = type; r.ContentLength64 = body.Length; r.OutputStream.Write(body, 0, body.Length); });
        }

        /// <summary>Puts on the server a page named name, titled title, with n one-second videos made by Engine.Tools' ffmpeg.</summary>
        internal static string Page(string name, string title, int n)
        {
            string html = "<html><head><title>" + title + "</title></head><body>";
            for (int i = 1; i <= n; i++)
            {
                string file = Path.Combine(Kit.Home, name + i + ".mp4");
                // A clip is made only once per Kit.Home and reused. It has a sine sound track, so
                // an audio-only download has something to extract.
                if (!File.Exists(file)) Exec(Path.Combine(Engine.Tools, "ffmpeg.exe"), "-loglevel error -y -f lavfi -i testsrc=duration=1:size=64x48:rate=10 -f lavfi -i sine=duration=1 -c:v libx264 -c:a aac -shortest \"" + file + "\"");
                Serve(name + i + ".mp4", "video/mp4", File.ReadAllBytes(file));
                // The src is relative, so the downloader resolves it against the page's own
                // address.
                html += "<video src=\"" + name + i + ".mp4\"></video>";
            }
            Serve(name, "text/html", System.Text.Encoding.UTF8.GetBytes(html + "</body></html>"));
            return Web.Base + name;
        }

        /// <summary>Web.Main with no earlier items and fresh settings that download into folder.</summary>
        internal static MainForm Main(string folder)
        {
            MainForm f = Web.Main();
            Data data = Kit.Get<Data>(f, "data");
            // Clearing earlier items and replacing the settings means counts and paths depend only
            // on this test.
            data.Items.Clear();
            data.Settings = new Settings { Folder = folder };
            return f;
        }

        /// <summary>
        /// A group's files are the items whose Parent is the group's Id; they are found by that
        /// link, not by their order in the list.
        /// </summary>
        static List<Item> Children(MainForm f, Item group) { return Web.Items(f).Where(i => i.Parent == group.Id).ToList(); }

        [Fact]
        public void SiteLinksDownloadWithYtDlpAndAPlaylistBecomesAGroupOfFiles()
        {
            // The clips page has two videos, so it becomes a playlist; the song page has one.
            string clips = Page("clips", "Clips", 2), song = Page("song", "Song", 1);
            MainForm f = Main(dir);
            try
            {
                // Both links go through the same add path. The asserts below show the song's
                // choice gives a single MP3 item, and the clips' choice gives a group.
                Item group = AddTests.Add(f, clips, 3, "Download").Single(), mp3 = AddTests.Add(f, song, 7, "Download").Single();
                // The wait allows up to 60 seconds for real downloads. If it fails, the message
                // shows both items' errors.
                Assert.True(Kit.Wait(() => group.State == State.Done && mp3.State == State.Done, 60000), group.Error + mp3.Error);
                // The folder that yt-dlp's output lands in for these local pages, below the chosen
                // download folder.
                string site = Path.Combine(dir, "HTML5MediaEmbed", "Unknown");
                List<Item> kids = Children(f, group);
                Assert.Equal(new[] { "Clips (1)", "Clips (2)" }, kids.Select(c => c.Title));
                // Each file name is the title plus the video's id in brackets, e.g. "Clips (1)
                // [clips-1].mp4".
                Assert.Equal(new[] { Path.Combine(site, "Clips (1) [clips-1].mp4"), Path.Combine(site, "Clips (2) [clips-2].mp4") }, kids.Select(c => c.FilePath));
                Assert.All(kids, c =>
                {
                    Assert.Equal(State.Done, c.State);
                    // Size is the real length of the file on disk.
                    Assert.Equal(new FileInfo(c.FilePath).Length, c.Size);
                    Assert.Equal(Category.Video, c.Category);
                    // Each child keeps the page link as its Url, not the video file's address.
                    Assert.Equal(clips, c.Url);
                });
                // The group takes the playlist title. Its Note "[2/2] " counts finished files out
                // of all of them, and its Size is the sum of the children's sizes.
                Assert.Equal(Tuple.Create("Clips", "[2/2] ", 2, kids.Sum(c => c.Size)), Tuple.Create(group.Title, group.Note, group.Count, group.Size));
                // The group has no file of its own; only its children do.
                Assert.Null(group.FilePath);
                Assert.Equal(Category.Video, group.Category);

                // MP3 (audio): one video's sound, under Music, as the item's own file.
                Assert.Equal("Song (1)", mp3.Title);
                Assert.Equal(Path.Combine(site, "Song (1) [song-1].mp3"), mp3.FilePath);
                Assert.Equal(new FileInfo(mp3.FilePath).Length, mp3.Size);
                Assert.Equal(Category.Music, mp3.Category);
                // A single MP3 stays one item and gets no children.
                Assert.Empty(Children(f, mp3));
            }
            finally { Web.Close(f); }
        }

        [Fact]
        public void AToolFailureLeavesTheItemFailedWithItsErrorLine()
        {
            MainForm f = Main(dir);
            try
            {
                // The server has no page "gone", so yt-dlp gets a 404.
                Item item = AddTests.Add(f, Web.Base + "gone", 3, "Download").Single();
                Assert.True(Kit.Wait(() => item.State == State.Failed, 30000));
                // Error holds the tool's own error line, starting with "ERROR: ".
                Assert.StartsWith("ERROR: ", item.Error);
                Assert.Contains("HTTP Error 404", item.Error);
            }
            finally { Web.Close(f); }
        }

        [Fact]
        public void AGalleryLinkBecomesAGroupOfTheFilesGalleryDlSaved()
        {
            // The real gallery-dl is moved aside, and the finally block puts it back even when an
            // assert fails.
            string tool = Path.Combine(Engine.Tools, "gallery-dl.exe"), real = tool + ".real";
            MainForm f = Main(dir);
            File.Move(tool, real);
            try
            {
                // Like gallery-dl: saves into the -D folder and prints each path; here two files named after the link.
                MainWindowTests.Script(tool, "for a; do [ \"$p\" = -D ] && d=$a; p=$a; done\nmkdir -p \"$d\"\n" +
                    "for n in 1 2; do f=\"$d/${p##*/}_$n.jpg\"; head -c ${n}00 /dev/zero > \"$f\"; echo \"$f\"; done");
                // The link's last segment is "7412", so the script writes 7412_1.jpg (100 bytes)
                // and 7412_2.jpg (200 bytes).
                const string link = "https://www.tiktok.com/@someone/photo/7412";
                Item item = AddTests.Add(f, link, 3, "Download").Single();
                Assert.True(Kit.Wait(() => item.State == State.Done, 30000), item.Error);
                // Files are expected under a site folder and then a user folder taken from the
                // link.
                string saved = Path.Combine(dir, "TikTok", "someone");
                List<Item> kids = Children(f, item);
                Assert.Equal(new[] { Path.Combine(saved, "7412_1.jpg"), Path.Combine(saved, "7412_2.jpg") }, kids.Select(c => c.FilePath));
                Assert.Equal(new long[] { 100, 200 }, kids.Select(c => c.Size));
                Assert.All(kids, c => { Assert.Equal(link, c.Url); Assert.Equal(Category.Image, c.Category); Assert.Equal(State.Done, c.State); });
                // The title is the user from the link. The Note "[2] " has no total, and the Size
                // is 100 + 200 = 300.
                Assert.Equal(Tuple.Create("someone", "[2] ", 2, 300L), Tuple.Create(item.Title, item.Note, item.Count, item.Size));
            }
            finally { Web.Close(f); File.Delete(tool); File.Move(real, tool); }
        }

        [Fact]
        public void Setup_WithAllToolsPresentTouchesNothing()
        {
            // The spaces around " deno = v1.0 " and the line "junk" show that ToolVersions trims
            // entries, skips lines without '=', and keeps the file's order.
            File.WriteAllText(versions, "yt-dlp=2024.01.01\n deno = v1.0 \njunk\ngallery-dl=v1.26\n");
            string[] tools = Directory.GetFiles(Engine.Tools);
            // Each tool's write time is noted, so a rewritten file would show even if the list of
            // files stayed the same.
            Dictionary<string, DateTime> before = tools.ToDictionary(f => f, File.GetLastWriteTimeUtc);
            List<string> log = new List<string>(), reports = new List<string>();
            Assert.True(Engine.Ready());
            // With every tool present, Setup(false, ...) returns nothing, reports no progress and
            // logs nothing.
            Assert.Empty(Engine.Setup(false, (n, p) => reports.Add(n), log.Add));
            Assert.Empty(reports);
            Assert.Empty(log);
            Assert.Equal(tools, Directory.GetFiles(Engine.Tools));
            Assert.All(tools, f => Assert.Equal(before[f], File.GetLastWriteTimeUtc(f)));
            Assert.Equal("yt-dlp 2024.01.01  ·  deno v1.0  ·  gallery-dl v1.26", Engine.ToolVersions());
        }

        [Fact]
        public void Setup_RefreshDownloadsOnlyANewVersionAndRecordsIt()
        {
            var known = new Dictionary<string, string> { { "yt-dlp", "v1" } };
            List<string> got = new List<string>();
            // Calls Engine's private Refresh by reflection, with known as the recorded versions
            // and latest as the version lookup. got collects what the first callback receives.
            Func<string, Func<string>, bool> refresh = (name, latest) => (bool)Kit.Call(typeof(Engine), "Refresh", name, false, known, latest, (Action<string>)got.Add, (Action<string>)(s => { }));
            // The same version as recorded means no download, so the result is false.
            Assert.False(refresh("yt-dlp", () => "v1"));
            // A newer version is downloaded, recorded in versions.txt, and returns true.
            Assert.True(refresh("yt-dlp", () => "v2"));
            Assert.Equal("yt-dlp v2", Engine.ToolVersions());
            // A missing tool is fetched even when its version cannot be looked up, and no version is recorded.
            Assert.True(refresh("missing", () => { throw new System.Net.WebException("offline"); }));
            // The callback got "v2" for yt-dlp and then null for the tool whose version could not
            // be looked up.
            Assert.Equal(new[] { "v2", null }, got);
            // versions.txt is written from known alone, so the missing tool leaves no line.
            Assert.Equal(new[] { "yt-dlp=v2" }, File.ReadAllLines(versions));
        }
    }
}
