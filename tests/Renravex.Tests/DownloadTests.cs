// Direct downloads: items that MainForm.Pump starts on a Runner, which streams the file of a
// local server into a .part file; Kit.Wait pumps the UI thread, where the Runner reports back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Renravex.Tests
{
    /// <summary>
    /// Each test gets a fresh MainForm over its own folder. Dispose sets gate before closing the
    /// form, so a server handler still blocked on it returns instead of holding its response open
    /// for up to 20 s.
    /// </summary>
    public class DirectDownloadTests : IDisposable
    {
        /// <summary>
        /// A new GUID per test instance keeps other tests' files out of this folder, so the
        /// name-taken cases see only files this test made.
        /// </summary>
        readonly string dir = Path.Combine(Kit.Home, "direct-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Handlers send part of a body and then block here, which holds a download mid-stream
        /// until the test sets it. Their 20 s wait bounds the block if the test never does.
        /// </summary>
        readonly ManualResetEventSlim gate = new ManualResetEventSlim();
        readonly MainForm f;

        /// <summary>
        /// Kit.Init comes first, as Kit asks of every test class, before the form is built over
        /// this test's folder.
        /// </summary>
        public DirectDownloadTests() { Kit.Init(); Web.Init(); f = ToolTests.Main(dir); }

        public void Dispose() { gate.Set(); Web.Close(f); }

        static byte[] Body(int n) { byte[] b = new byte[n]; new Random(n).NextBytes(b); return b; }

        /// <summary>
        /// Puts a Direct item straight into the form's list as Queued, then calls the private Pump
        /// so the form starts it. With no title, the url serves as the title. Category starts as
        /// Archive whatever the name is, and Fetch later checks that it ends up matching the saved
        /// file.
        /// </summary>
        Item Queue(string url, string title = null)
        {
            Item item = new Item { Url = url, Title = title ?? url, Direct = true, Folder = dir, Category = Category.Archive, State = State.Queued, Added = DateTime.Now };
            Web.Items(f).Add(item);
            Kit.Call(f, "Pump");
            return item;
        }

        /// <summary>
        /// True once the form's running list is empty, pumping the UI thread for up to 20 s; false
        /// on timeout.
        /// </summary>
        bool Idle() { return Kit.Wait(() => Kit.Get<List<Runner>>(f, "running").Count == 0, 20000); }

        void Resume(Item item) { Kit.Call(f, "Resume", new List<Item> { item }); }

        [Fact]
        public void Direct_WritesPartFileThenRenamesItToTheUrlName()
        {
            byte[] body = Body(200000);
            using (Server web = new Server(c =>
            {
                c.Response.ContentLength64 = body.Length;
                // Only the first 1000 bytes go out before the handler waits on gate, so the
                // download stays open with a .part on disk.
                Server.Send(c.Response, body, 0, 1000);
                gate.Wait(20000);
                Server.Send(c.Response, body, 1000, body.Length);
            }))
            {
                // The %20 in the url must come out as a space in both the file name and the title.
                Item item = AddTests.Add(f, web.Url + "files/my%20file.zip", 3, "Download").Single();
                string file = Path.Combine(dir, "my file.zip");
                Assert.True(Kit.Wait(() => File.Exists(file + ".part")));
                Assert.Equal(file + ".part", item.PartPath);
                Assert.False(File.Exists(file));
                // Releases the rest of the body; only after that may the .part be renamed.
                gate.Set();
                Assert.True(Idle());
                Assert.True(item.State == State.Done, item.Error);
                Assert.Equal(body, File.ReadAllBytes(file));
                Assert.False(File.Exists(file + ".part"));
                Assert.Null(item.PartPath);
                Assert.Equal(file, item.FilePath);
                Assert.Equal("my file.zip", item.Title);
                Assert.Equal(body.Length, item.Size);
            }
        }

        [Fact]
        public void Direct_NameComesFromTitleThenContentDispositionAndATakenNameIsMadeUnique()
        {
            using (Server web = new Server(c =>
            {
                // Only a request with cd in its query gets a Content-Disposition name, and that
                // name holds a colon.
                if (c.Request.Url.Query.Contains("cd")) c.Response.AddHeader("Content-Disposition", "attachment; filename=\"Q3:report.pdf\"");
                Server.Send(c.Response, new byte[] { 1, 2, 3 }, 0, 3);
            }))
            {
                string[] names = {
                    Fetch(web.Url + "a/clip.mp4", "Holiday.mp4"),
                    Fetch(web.Url + "a/clip.mp4?cd=1", "Holiday.mp4"),
                    Fetch(web.Url + "a/clip.mp4", "Holiday"),
                    Fetch(web.Url + "a/clip.mp4")
                };
                // In order: a title with an extension names the file; a Content-Disposition name
                // wins over that title, with its colon turned into an underscore; a title without
                // an extension gives way to the url's clip.mp4; and a second clip.mp4 becomes clip
                // (2).mp4.
                Assert.Equal(new[] { "Holiday.mp4", "Q3_report.pdf", "clip.mp4", "clip (2).mp4" }, names);
                // The first clip.mp4 still holds its three bytes, so the later download was saved
                // beside it rather than over it.
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(dir, "clip.mp4")));
            }
        }

        /// <summary>
        /// Downloads one item to the end and returns the saved file's name. The item's Category
        /// must equal what Files.CategoryOf gives for the final path.
        /// </summary>
        string Fetch(string url, string title = null)
        {
            Item item = Queue(url, title);
            Assert.True(Idle());
            Assert.True(item.State == State.Done, item.Error);
            Assert.True(File.Exists(item.FilePath));
            Assert.Equal(Files.CategoryOf(item.FilePath), item.Category);
            return Path.GetFileName(item.FilePath);
        }

        [Fact]
        public void Direct_PauseKeepsThePartAndResumeContinuesWithARangeRequest()
        {
            byte[] body = Body(300000);
            const int first = 100000;
            using (Server web = new Server(c =>
            {
                string range = c.Request.Headers["Range"];
                if (range == null)
                {
                    c.Response.ContentLength64 = body.Length;
                    Server.Send(c.Response, body, 0, first);
                    gate.Wait(20000);
                    return;
                }
                // Only the open-ended form is handled: bytes=100000- strips to 100000, and the
                // answer is a 206 with the rest of the body.
                int from = int.Parse(range.Substring("bytes=".Length).TrimEnd('-'));
                c.Response.StatusCode = 206;
                c.Response.AddHeader("Content-Range", "bytes " + from + "-" + (body.Length - 1) + "/" + body.Length);
                c.Response.ContentLength64 = body.Length - from;
                Server.Send(c.Response, body, from, body.Length);
            }))
            {
                Item item = Queue(web.Url + "big.iso");
                string part = Path.Combine(dir, "big.iso.part");
                Assert.True(Kit.Wait(() => File.Exists(part) && new FileInfo(part).Length > 0));
                Kit.Call(f, "Pause", new List<Item> { item });
                Assert.True(Idle());
                Assert.Equal(State.Paused, item.State);
                Assert.Null(item.Error);
                Assert.Equal(part, item.PartPath);
                // The kept length is whatever reached disk before the pause, not necessarily
                // first, so it is compared with a prefix of the body of the same length.
                byte[] kept = File.ReadAllBytes(part);
                Assert.Equal(body.Take(kept.Length), kept);
                gate.Set();
                // Meanwhile another file takes the name: the resumed download ends beside it.
                File.WriteAllText(Path.Combine(dir, "big.iso"), "other");

                Resume(item);
                Assert.True(Idle());
                Assert.True(item.State == State.Done, item.Error);
                // The first request had no Range; the resume asked from exactly the kept length.
                Assert.Equal(new[] { null, "bytes=" + kept.Length + "-" }, web.Ranges);
                Assert.Equal(Path.Combine(dir, "big (2).iso"), item.FilePath);
                Assert.Equal(body, File.ReadAllBytes(item.FilePath));
                Assert.Equal("other", File.ReadAllText(Path.Combine(dir, "big.iso")));
                Assert.False(File.Exists(part));
                Assert.Equal(body.Length, item.Size);
            }
        }

        [Fact]
        public void Direct_ShortBodyFailsAndAResumeThatGetsTheWholeFileStartsOver()
        {
            byte[] body = Body(1000);
            using (Server web = new Server(c =>
            {
                c.Response.ContentLength64 = body.Length;
                // A Range request gets the whole body with the default 200 status.
                if (c.Request.Headers["Range"] != null) { Server.Send(c.Response, body, 0, body.Length); return; }
                // Without a Range, only 500 of the announced 1000 bytes are sent before the
                // connection is aborted.
                Server.Send(c.Response, body, 0, 500);
                c.Response.Abort();
            }))
            {
                Item item = Queue(web.Url + "short.zip");
                Assert.True(Idle());
                Assert.Equal(State.Failed, item.State);
                Assert.NotNull(item.Error);
                Assert.Equal(body.Take(500), File.ReadAllBytes(item.PartPath));
                Assert.False(File.Exists(Path.Combine(dir, "short.zip")));

                // The server ignores the Range and answers 200 with everything: the .part starts over.
                Resume(item);
                Assert.True(Idle());
                Assert.True(item.State == State.Done, item.Error);
                // The resume did ask from byte 500, but the final file equals the 1000-byte body
                // rather than 1500 bytes, so the kept part was dropped when the answer was a 200.
                Assert.Equal("bytes=500-", web.Ranges[1]);
                Assert.Equal(body, File.ReadAllBytes(Path.Combine(dir, "short.zip")));
                Assert.Equal(body.Length, item.Size);
            }
        }
    }
}
