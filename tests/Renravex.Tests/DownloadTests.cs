// Jobs 6 and 7: a Runner on one Item, as MainForm.Pump starts it; its ui callback queues the work and
// Run.Until pumps the queue on the test thread, the way the form's Invoke would.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Renravex.Tests
{
    /// <summary>One Runner started on an item; Ok is the outcome its finished callback gave.</summary>
    sealed class Run
    {
        readonly ConcurrentQueue<Action> queue = new ConcurrentQueue<Action>();
        public readonly List<Item> Children = new List<Item>();
        public readonly Runner Runner;
        public bool? Ok;

        public Run(Item item, Settings settings = null)
        {
            Runner = new Runner(item, settings ?? new Settings(), queue.Enqueue, s => { }, (r, ok) => Ok = ok) { Child = Children.Add };
            Runner.Start();
        }

        public bool Until(Func<bool> done, int ms = 20000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            for (;;)
            {
                while (queue.TryDequeue(out Action a)) a();
                if (done()) return true;
                if (DateTime.Now > end) return false;
                Thread.Sleep(10);
            }
        }

        public bool Finish() { return Until(() => Ok != null); }
    }

    public class DirectDownloadTests : IDisposable
    {
        readonly string dir = Path.Combine(Kit.Home, "direct-" + Guid.NewGuid().ToString("N"));
        readonly ManualResetEventSlim gate = new ManualResetEventSlim();

        public DirectDownloadTests() { Kit.Init(); L.En = true; }

        public void Dispose() { gate.Set(); }

        static byte[] Body(int n) { byte[] b = new byte[n]; new Random(n).NextBytes(b); return b; }

        Item Direct(string url, string title = null) { return new Item { Url = url, Title = title ?? url, Direct = true, Folder = dir, Category = Category.Archive }; }

        [Fact]
        public void Direct_WritesPartFileThenRenamesItToTheUrlName()
        {
            byte[] body = Body(200000);
            using (Server web = new Server(c =>
            {
                c.Response.ContentLength64 = body.Length;
                Server.Send(c.Response, body, 0, 1000);
                gate.Wait(20000);
                Server.Send(c.Response, body, 1000, body.Length);
            }))
            {
                Item item = Direct(web.Url + "files/my%20file.zip");
                Run run = new Run(item);
                string file = Path.Combine(dir, "my file.zip");
                Assert.True(run.Until(() => File.Exists(file + ".part")));
                Assert.Equal(file + ".part", item.PartPath);
                Assert.False(File.Exists(file));
                gate.Set();
                Assert.True(run.Finish());
                Assert.True(run.Ok, item.Error);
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
                if (c.Request.Url.Query.Contains("cd")) c.Response.AddHeader("Content-Disposition", "attachment; filename=\"Q3:report.pdf\"");
                Server.Send(c.Response, new byte[] { 1, 2, 3 }, 0, 3);
            }))
            {
                string[] names = {
                    Fetch(Direct(web.Url + "a/clip.mp4", "Holiday.mp4")),
                    Fetch(Direct(web.Url + "a/clip.mp4?cd=1", "Holiday.mp4")),
                    Fetch(Direct(web.Url + "a/clip.mp4", "Holiday")),
                    Fetch(Direct(web.Url + "a/clip.mp4"))
                };
                Assert.Equal(new[] { "Holiday.mp4", "Q3_report.pdf", "clip.mp4", "clip (2).mp4" }, names);
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(dir, "clip.mp4")));
            }
        }

        string Fetch(Item item)
        {
            Run run = new Run(item);
            Assert.True(run.Finish());
            Assert.True(run.Ok, item.Error);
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
                int from = int.Parse(range.Substring("bytes=".Length).TrimEnd('-'));
                c.Response.StatusCode = 206;
                c.Response.AddHeader("Content-Range", "bytes " + from + "-" + (body.Length - 1) + "/" + body.Length);
                c.Response.ContentLength64 = body.Length - from;
                Server.Send(c.Response, body, from, body.Length);
            }))
            {
                Item item = Direct(web.Url + "big.iso");
                Run run = new Run(item);
                string part = Path.Combine(dir, "big.iso.part");
                Assert.True(run.Until(() => File.Exists(part) && new FileInfo(part).Length > 0));
                run.Runner.Stop();
                Assert.True(run.Finish());
                Assert.False(run.Ok);
                Assert.Null(item.Error);
                Assert.Equal(part, item.PartPath);
                byte[] kept = File.ReadAllBytes(part);
                Assert.Equal(body.Take(kept.Length), kept);
                gate.Set();
                // Meanwhile another file takes the name: the resumed download ends beside it.
                File.WriteAllText(Path.Combine(dir, "big.iso"), "other");

                Run again = new Run(item);
                Assert.True(again.Finish());
                Assert.True(again.Ok, item.Error);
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
                if (c.Request.Headers["Range"] != null) { Server.Send(c.Response, body, 0, body.Length); return; }
                Server.Send(c.Response, body, 0, 500);
                c.Response.Abort();
            }))
            {
                Item item = Direct(web.Url + "short.zip");
                Run run = new Run(item);
                Assert.True(run.Finish());
                Assert.False(run.Ok);
                Assert.NotNull(item.Error);
                Assert.Equal(body.Take(500), File.ReadAllBytes(item.PartPath));
                Assert.False(File.Exists(Path.Combine(dir, "short.zip")));

                // The server ignores the Range and answers 200 with everything: the .part starts over.
                Run again = new Run(item);
                Assert.True(again.Finish());
                Assert.True(again.Ok, item.Error);
                Assert.Equal("bytes=500-", web.Ranges[1]);
                Assert.Equal(body, File.ReadAllBytes(Path.Combine(dir, "short.zip")));
                Assert.Equal(body.Length, item.Size);
            }
        }
    }
}
