// Jobs 7 and 18 with stand-in tools: tools/*.exe become small sh scripts (Mono runs a file with a
// #! line and the executable bit). yt-dlp.exe and gallery-dl.exe take the folder of -P or -D into
// DIR and then run the steps the test wrote into the file named by RENRAVEX_TEST_PLAN.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Renravex.Tests
{
    /// <summary>Puts the stand-in tools into Engine.Tools and puts back whatever was there.</summary>
    public sealed class FakeTools : IDisposable
    {
        static readonly string[] Names = { "yt-dlp.exe", "gallery-dl.exe", "deno.exe", "ffmpeg.exe", "ffprobe.exe", "versions.txt" };
        readonly string saved = Path.Combine(Kit.Home, "tools-saved");

        public FakeTools()
        {
            Kit.Init();
            Directory.CreateDirectory(Engine.Tools);
            Directory.CreateDirectory(saved);
            foreach (string n in Names)
                if (File.Exists(Path.Combine(Engine.Tools, n))) File.Move(Path.Combine(Engine.Tools, n), Path.Combine(saved, n));
            foreach (string n in Names.Take(5))
                File.WriteAllText(Path.Combine(Engine.Tools, n), n.StartsWith("yt-dlp") || n.StartsWith("gallery-dl")
                    ? "#!/bin/sh\nTOOL=" + n.Replace(".exe", "") + "\nwhile [ $# -gt 0 ]; do case \"$1\" in -P|-D) DIR=\"$2\";; esac; shift; done\n. \"$RENRAVEX_TEST_PLAN\"\n"
                    : "#!/bin/sh\nexit 0\n");
            using (Process p = Process.Start("chmod", "+x " + string.Join(" ", Names.Take(5).Select(n => "'" + Path.Combine(Engine.Tools, n) + "'"))))
                p.WaitForExit();
        }

        public void Dispose()
        {
            foreach (string n in Names)
            {
                File.Delete(Path.Combine(Engine.Tools, n));
                if (File.Exists(Path.Combine(saved, n))) File.Move(Path.Combine(saved, n), Path.Combine(Engine.Tools, n));
            }
        }
    }

    public class ToolTests : IClassFixture<FakeTools>
    {
        readonly string dir = Path.Combine(Kit.Home, "tool-" + Guid.NewGuid().ToString("N"));

        public ToolTests()
        {
            Kit.Init();
            L.En = true;
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("RENRAVEX_TEST_PLAN", Path.Combine(dir, "plan.sh"));
        }

        Run Start(Item item, params string[] plan)
        {
            File.WriteAllText(Path.Combine(dir, "plan.sh"), string.Join("\n", plan) + "\n");
            item.Folder = dir;
            return new Run(item);
        }

        static string Make(string path, int bytes) { return "mkdir -p \"$(dirname \"" + path + "\")\"; head -c " + bytes + " /dev/zero > \"" + path + "\""; }

        [Fact]
        public void Tool_ShowsProgressTitleFileAndSize()
        {
            Item item = new Item { Url = "https://video.example/watch?v=1", Title = "https://video.example/watch?v=1", Category = Category.Video };
            Run run = Start(item,
                "[ \"$TOOL\" = yt-dlp ] || exit 9",
                "echo '@@T My clip'", "echo '@@L NA'", "echo '@@P 50|200|1024.5|7||'",
                "i=0; while [ ! -e \"$DIR/go\" ] && [ $i -lt 400 ]; do sleep 0.05; i=$((i+1)); done",
                "echo '@@P 200|200|NA|NA||'", Make("$DIR/Site/clip.m4a", 300), "echo \"@@F $DIR/Site/clip.m4a\"");
            Assert.True(run.Until(() => item.Percent == 25));
            Assert.Equal("My clip", item.Title);
            Assert.Equal(200, item.Size);
            Assert.Equal(1024.5, item.Speed);
            Assert.Equal(7, item.Eta);
            Assert.Equal("", item.Note);
            File.WriteAllText(Path.Combine(dir, "go"), "");
            Assert.True(run.Finish());
            Assert.True(run.Ok, item.Error);
            Assert.Equal(100, item.Percent);
            Assert.Equal(0, item.Speed);
            Assert.Equal(-1, item.Eta);
            Assert.Equal(Path.Combine(dir, "Site", "clip.m4a"), item.FilePath);
            Assert.Equal(300, item.Size);
            Assert.Equal(Category.Music, item.Category);
            Assert.Empty(run.Children);
        }

        [Fact]
        public void Tool_PlaylistMakesEachFileAChildItem()
        {
            Item item = new Item { Url = "https://video.example/list", Category = Category.Video };
            Run run = Start(item,
                "echo '@@T One'", "echo '@@L NA'", "echo '@@P 10|10|5|0|1|2'", Make("$DIR/one.mp4", 10),
                "echo '@@U https://video.example/1'", "echo \"@@F $DIR/one.mp4\"",
                "echo '@@T Two'", "echo '@@L NA'", "echo '@@P 5|10|5|1|2|2'", Make("$DIR/two.mp3", 20),
                "echo '@@U NA'", "echo \"@@F $DIR/two.mp3\"");
            Assert.True(run.Finish());
            Assert.True(run.Ok, item.Error);
            // Later entries' titles go to the children; the group keeps the first.
            Assert.Equal("One", item.Title);
            Assert.Equal(75, item.Percent);
            Assert.Equal("[2/2] ", item.Note);
            Assert.Equal(2, item.Count);
            Assert.Equal(30, item.Size);
            Assert.Null(item.FilePath);
            Assert.Equal(Category.Music, item.Category);
            Assert.Equal(new[] { "One", "Two" }, run.Children.Select(c => c.Title));
            Assert.Equal(new[] { "https://video.example/1", item.Url }, run.Children.Select(c => c.Url));
            Assert.All(run.Children, c => { Assert.Equal(item.Id, c.Parent); Assert.Equal(State.Done, c.State); Assert.True(File.Exists(c.FilePath)); });
            Assert.Equal(new long[] { 10, 20 }, run.Children.Select(c => c.Size));

            // A playlist title alone, with one entry, makes a group too and names it.
            Item other = new Item { Url = "https://video.example/list2", Category = Category.Video };
            run = Start(other, "echo '@@T Only'", "echo '@@L My list'", "echo '@@P 1|2|1|1|1|1'", Make("$DIR/only.mp4", 5), "echo \"@@F $DIR/only.mp4\"");
            Assert.True(run.Finish());
            Assert.Equal("My list", other.Title);
            Assert.Equal(new[] { "Only" }, run.Children.Select(c => c.Title));
            Assert.Null(other.FilePath);
        }

        [Fact]
        public void Tool_InstagramProfileBecomesAGroupOfFilesFromGalleryDl()
        {
            Item item = new Item { Url = "https://www.instagram.com/someone", Category = Category.Image };
            Run run = Start(item,
                "[ \"$TOOL\" = gallery-dl ] || exit 9",
                Make("$DIR/a.mp4", 10), "echo \"$DIR/a.mp4\"", "echo \"# $DIR/a.mp4\"", "echo 'some notice'",
                Make("$DIR/b.mp4", 20), "echo \"$DIR/b.mp4\"");
            Assert.True(run.Finish());
            Assert.True(run.Ok, item.Error);
            Assert.Equal("Instagram", item.Title);
            Assert.Equal(2, item.Count);
            Assert.Equal(30, item.Size);
            Assert.Equal("[2] ", item.Note);
            Assert.Equal(new[] { Path.Combine(dir, "Instagram", "a.mp4"), Path.Combine(dir, "Instagram", "b.mp4") }, run.Children.Select(c => c.FilePath));
            Assert.All(run.Children, c => Assert.Equal(item.Url, c.Url));
        }

        [Fact]
        public void Tool_NonZeroExitFailsWithTheErrorLine()
        {
            Item item = new Item { Url = "https://video.example/gone" };
            Run run = Start(item, "echo 'ERROR: [generic] Unsupported URL' >&2", "exit 1");
            Assert.True(run.Finish());
            Assert.False(run.Ok);
            Assert.Equal("ERROR: [generic] Unsupported URL", item.Error);
        }

        [Fact]
        public void Setup_WithAllToolsPresentTouchesNothing()
        {
            string versions = Path.Combine(Engine.Tools, "versions.txt");
            File.WriteAllText(versions, "yt-dlp=2024.01.01\n deno = v1.0 \njunk\ngallery-dl=v1.26\n");
            string[] tools = Directory.GetFiles(Engine.Tools);
            Dictionary<string, DateTime> before = tools.ToDictionary(f => f, File.GetLastWriteTimeUtc);
            foreach (bool update in new[] { false, true })
            {
                List<string> log = new List<string>(), reports = new List<string>();
                Assert.True(Engine.Ready());
                Assert.Empty(Engine.Setup(update, (n, p) => reports.Add(n), log.Add));
                Assert.Empty(reports);
                // Only an update looks the versions up, and here every lookup fails.
                Assert.Equal(update ? new[] { "yt-dlp: ", "deno: ", "gallery-dl: " } : new string[0], log.Select(l => l.Substring(0, l.IndexOf(' ') + 1)));
            }
            Assert.Equal(tools, Directory.GetFiles(Engine.Tools));
            Assert.All(tools, f => Assert.Equal(before[f], File.GetLastWriteTimeUtc(f)));
            Assert.Equal("yt-dlp 2024.01.01  ·  deno v1.0  ·  gallery-dl v1.26", Engine.ToolVersions());
        }

        [Fact]
        public void Setup_RefreshDownloadsOnlyANewVersionAndRecordsIt()
        {
            var versions = new Dictionary<string, string> { { "yt-dlp", "v1" } };
            List<string> got = new List<string>();
            Func<string, Func<string>, bool> refresh = (name, latest) => (bool)Kit.Call(typeof(Engine), "Refresh", name, false, versions, latest, (Action<string>)got.Add, (Action<string>)(s => { }));
            Assert.False(refresh("yt-dlp", () => "v1"));
            Assert.True(refresh("yt-dlp", () => "v2"));
            Assert.Equal("yt-dlp v2", Engine.ToolVersions());
            // A missing tool is fetched even when its version cannot be looked up, and no version is recorded.
            Assert.True(refresh("missing", () => { throw new System.Net.WebException("offline"); }));
            Assert.Equal(new[] { "v2", null }, got);
            Assert.Equal(new[] { "yt-dlp=v2" }, File.ReadAllLines(Path.Combine(Engine.Tools, "versions.txt")));
        }
    }
}
