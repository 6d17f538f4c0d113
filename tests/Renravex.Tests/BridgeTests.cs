// The browser bridge through the native host, host registration and autostart, and the single
// instance through Bridge.Send, with Kit.App as the running app.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Renravex.Tests
{
    public class BridgeTests
    {
        /// <summary>
        /// The bridge port; the fake listener below binds to it to pose as a copy of the app that
        /// is already running.
        /// </summary>
        const int Port = 47615;
        /// <summary>
        /// One app for the whole run; tests that show it hide it again in finally.
        /// </summary>
        static MainForm App { get { return Kit.App; } }
        /// <summary>What Bridge.Send gave, and how long it took, before the app listened.</summary>
        static bool hungAnswer, noneAnswer;
        /// <summary>
        /// Set once by SendBeforeAnyAppListens and checked later in
        /// SendShowsTheRunningAppOrFailsInTime.
        /// </summary>
        static long hungMs, noneMs;

        public BridgeTests() { Web.Init(); }

        /// <summary>
        /// Kit calls this before it starts the app, whose Startup listens for the rest of the run:
        /// Send is tried against a copy that takes the connection and never answers, then against none.
        /// </summary>
        internal static void SendBeforeAnyAppListens()
        {
            // A started TcpListener queues connections without ever accepting or answering them,
            // so Send connects but gets no reply.
            TcpListener hung = new TcpListener(IPAddress.Loopback, Port);
            hung.Start();
            Stopwatch t = Stopwatch.StartNew();
            // Send runs on a task, so a Send that never returns fails the test instead of hanging
            // it.
            Task<bool> send = Task.Run(() => Bridge.Send("{\"type\":\"show\"}", 1500));
            // A task that has not finished after 6 seconds counts as true, which the later
            // assertion rejects.
            hungAnswer = !send.Wait(6000) || send.Result;
            hungMs = t.ElapsedMilliseconds;
            // Stopped before the second try, so nothing listens on the port and the connection is
            // refused.
            hung.Stop();
            t.Restart();
            noneAnswer = Bridge.Send("{\"type\":\"show\"}", 1500);
            noneMs = t.ElapsedMilliseconds;
        }

        [Fact]
        public void SendShowsTheRunningAppOrFailsInTime()
        {
            Assert.False(hungAnswer);
            // Send must wait about its 1500 ms timeout when nobody answers, but not much longer.
            Assert.InRange(hungMs, 1000, 4000);
            Assert.False(noneAnswer);
            // A refused connection must fail within the timeout.
            Assert.InRange(noneMs, 0, 1600);

            try
            {
                Assert.False(App.Visible);
                // Now the real app listens, so Send succeeds and the hidden app must show itself.
                Assert.True(Bridge.Send("{\"type\":\"show\"}", 3000));
                Assert.True(Kit.Wait(() => App.Visible));
            }
            finally { App.Hide(); }
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked; a return of 0 means the
        /// stream closed, and it throws instead of looping forever.
        /// </summary>
        static byte[] Read(Stream s, int n)
        {
            byte[] b = new byte[n];
            for (int got = 0, k; got < n; got += k)
                if ((k = s.Read(b, got, n - got)) <= 0) throw new EndOfStreamException();
            return b;
        }

        /// <summary>
        /// Starts the built program as the browser starts its messaging host, writes each message
        /// framed as the browser does and returns the framed answers; the host must end when its
        /// input closes.
        /// </summary>
        static List<string> Host(params string[] messages)
        {
            string exe = typeof(MainForm).Assembly.Location;
            // Runs the app under mono with a chrome-extension origin as its argument, the way the
            // browser starts a messaging host.
            Process p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" chrome-extension://x/") {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
            try
            {
                List<string> answers = new List<string>();
                Stream input = p.StandardInput.BaseStream, output = p.StandardOutput.BaseStream;
                foreach (string m in messages)
                {
                    byte[] body = Encoding.UTF8.GetBytes(m);
                    // Framing: a 4-byte length in native byte order, then the UTF-8 body.
                    // {"type":"ping"} is 15 bytes, so on little-endian machines its header is 0F
                    // 00 00 00.
                    input.Write(BitConverter.GetBytes(body.Length), 0, 4);
                    input.Write(body, 0, body.Length);
                    input.Flush();
                    // The read runs on a task, so a host that never answers fails after 20 seconds
                    // instead of blocking the test.
                    Task<string> answer = Task.Run(() => Encoding.UTF8.GetString(Read(output, BitConverter.ToInt32(Read(output, 4), 0))));
                    Assert.True(Kit.Wait(() => answer.IsCompleted, 20000), "no answer to " + m);
                    answers.Add(answer.Result);
                }
                // Closing standard input must make the host end, which the next line checks.
                input.Close();
                Assert.True(p.WaitForExit(10000), "the host did not end with its input");
                return answers;
            }
            finally
            {
                // Kills the host if it is still running, so a failed test leaves no process
                // behind.
                if (!p.HasExited) p.Kill();
                p.Dispose();
            }
        }

        [Fact]
        public void BrowserMessagesReachTheApp()
        {
            InstaLogin.Logout();
            var seen = new List<List<string>>();
            var adds = new List<List<string>>();
            try
            {
                // A fresh query on the zip URL makes it new on every run, so the Single lookup
                // below finds exactly one item.
                string zip = Web.Base + "files/a.zip?x=" + Guid.NewGuid().ToString("N"), pdf = Web.Base + "files/b.pdf";
                List<string> answers;
                using (Web.Answering<AddDialog>(adds, "Cancel"))
                using (Web.Answering<Msg>(seen, "Close"))
                    answers = Host(
                        "{\"type\":\"file\",\"url\":\"" + zip + "\",\"filename\":\"Downloads/a.zip\",\"ext\":\"2.7.0\"}",
                        "{\"type\":\"file\",\"url\":\"" + pdf + "\",\"ext\":\"1.0\"}",
                        "{\"type\":\"media\",\"url\":\"https://youtu.be/abc\",\"ext\":\"2.8.0\"}",
                        "{\"type\":\"logins\",\"ext\":\"2.8.0\",\"sites\":{\"instagram\":[" +
                            "{\"domain\":\".instagram.com\",\"name\":\"sessionid\",\"value\":\"s\"}," +
                            "{\"domain\":\".instagram.com\",\"name\":\"ds_user_id\",\"value\":\"7\"}]}}",
                        "not json",
                        "{\"type\":\"ping\"}");
                // One answer per message, in order: "not json" gets ok false, and every other
                // message gets ok true.
                Assert.Equal(new[] { "{\"ok\":true}", "{\"ok\":true}", "{\"ok\":true}", "{\"ok\":true}", "{\"ok\":false}", "{\"ok\":true}" }, answers);
                // The login message reaches the app asynchronously, so the test waits for the
                // status line.
                Assert.True(Kit.Wait(() => Kit.Get<Label>(App, "status").Text.StartsWith("Login received")));

                // The old extension was warned about once.
                Assert.Single(seen);
                Assert.StartsWith("The extension in your browser is version 2.7.0 but the app is 2.8.0", seen[0][0]);

                Item a = Web.Items(App).Single(i => i.Url == zip), b = Web.Items(App).Single(i => i.Url == pdf);
                // The title comes from the last part of the browser's filename, "Downloads/a.zip".
                Assert.Equal(new object[] { "a.zip", true, Category.Archive, State.Queued }, new object[] { a.Title, a.Direct, a.Category, a.State });
                Assert.Equal(new object[] { true, State.Queued }, new object[] { b.Direct, b.State });
                // A media link opens AddDialog with the link filled in; the dialog is answered
                // Cancel.
                Assert.Contains("https://youtu.be/abc", adds.Single());

                // The extension version from the latest message is stored with the browser
                // details.
                Assert.Equal("2.8.0", InstaLogin.KnownBrowser()[1]);
                Assert.True(InstaLogin.LoggedIn(WebSite.Instagram));
                Assert.Equal("Login received from the browser: Instagram", Kit.Get<Label>(App, "status").Text);
                Settings settings = Kit.Get<Data>(App, "data").Settings;
                // A browser login points the Cookies setting at InstaLogin's own cookie file.
                Assert.Equal(InstaLogin.CookieFile, settings.Cookies);

                // A cookies.txt of the person's own choice stays, and the status says nothing.
                settings.Cookies = Path.Combine(Kit.Home, "cookies.txt");
                // Calls the app's handler directly with a logins message, bypassing the host.
                Kit.Call(App, "FromBrowser", new Dictionary<string, object> { { "type", "logins" }, { "sites", "Facebook" } });
                Assert.Equal(Path.Combine(Kit.Home, "cookies.txt"), settings.Cookies);
                Assert.StartsWith("Login received from the browser: Instagram", Kit.Get<Label>(App, "status").Text);
            }
            finally { App.Hide(); }
        }

        [Fact]
        public void StartupRegistersTheBrowsersHost()
        {
            // The host manifest is written into Store.Dir under the host's name.
            string manifest = Path.Combine(Store.Dir, "com.renravex.downloader.json");
            var m = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(manifest));
            Assert.Equal("com.renravex.downloader", m["name"]);
            Assert.Equal("stdio", m["type"]);
            Assert.Equal(Application.ExecutablePath, m["path"]);
            // A single allowed origin: an extension ID of 32 letters from a to p.
            Assert.Matches("^chrome-extension://[a-p]{32}/$", (string)((System.Collections.IList)m["allowed_origins"]).Cast<object>().Single());
            // For both Chrome and Edge, the default value of the host's key under HKCU must be the
            // manifest's path.
            foreach (string browser in new[] { @"Software\Google\Chrome", @"Software\Microsoft\Edge" })
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(browser + @"\NativeMessagingHosts\com.renravex.downloader"))
                    Assert.Equal(manifest, k.GetValue(""));
        }
    }
}
