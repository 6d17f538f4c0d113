// The maker's server for these tests: one HttpListener on a free loopback port for the whole run,
// which RENRAVEX_LICENSE_URL points at. The licence API refuses like a server with no keys;
// every other page is what the test put there (404 otherwise). Also the few steps the tests share.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Renravex.Tests
{
    static class Web
    {
        public static readonly string Base, Api, Down;
        /// <summary>The form bodies of the licence requests, in order.</summary>
        public static readonly ConcurrentQueue<string> Asked = new ConcurrentQueue<string>();
        static readonly ConcurrentDictionary<string, Action<HttpListenerResponse>> pages =
            new ConcurrentDictionary<string, Action<HttpListenerResponse>>();

        static Web()
        {
            Base = new Server(Serve).Url;
            Api = Base + "api.php";
            Down = "http://127.0.0.1:" + Server.FreePort() + "/api.php";
        }

        /// <summary>Kit first, whose app needs this server up; so Web's own start does not wait for Kit's.</summary>
        public static void Init() { Kit.Init(); Environment.SetEnvironmentVariable("RENRAVEX_LICENSE_URL", Api); }

        static void Serve(HttpListenerContext c)
        {
            string name = c.Request.Url.AbsolutePath.Split('/').Last();
            Action<HttpListenerResponse> page;
            if (pages.TryGetValue(name, out page)) page(c.Response);
            else if (name == "api.php")
            {
                string form = new StreamReader(c.Request.InputStream).ReadToEnd();
                Asked.Enqueue(form);
                Send(c.Response, 200, "{\"ok\":false,\"code\":\"" + (form.StartsWith("action=trial&") ? "trial_off" : "not_found") + "\"}");
            }
            else Send(c.Response, 404, "not found");
        }

        public static void Send(HttpListenerResponse r, int status, string body)
        {
            byte[] b = Encoding.UTF8.GetBytes(body);
            r.StatusCode = status;
            r.ContentLength64 = b.Length;
            r.OutputStream.Write(b, 0, b.Length);
        }

        public static void Page(string name, int status, string body) { pages[name] = r => Send(r, status, body); }
        public static void Page(string name, Action<HttpListenerResponse> serve) { pages[name] = serve; }
        public static void Drop(string name) { Action<HttpListenerResponse> x; pages.TryRemove(name, out x); }

        /// <summary>Points the program at another licence address until disposed.</summary>
        public static IDisposable Url(string url)
        {
            Environment.SetEnvironmentVariable("RENRAVEX_LICENSE_URL", url);
            return new Undo(() => Environment.SetEnvironmentVariable("RENRAVEX_LICENSE_URL", Api));
        }


        /// <summary>
        /// The main window after the licence check, with a handle. Startup counts as done: it would
        /// fetch the tools from the internet here.
        /// </summary>
        public static MainForm Main()
        {
            MainForm f = new MainForm();
            Kit.Set(f, "started", true);
            // Mono takes the user profile from the real home, whatever HOME says by now.
            Kit.Get<Data>(f, "data").Settings.Folder = Path.Combine(Kit.Home, "Downloads");
            IntPtr h = f.Handle;
            return f;
        }

        public static void Close(MainForm f)
        {
            Kit.Get<System.Windows.Forms.Timer>(f, "timer").Stop();
            Kit.Get<System.Windows.Forms.Timer>(f, "licenseTimer").Stop();
            f.Dispose();
        }

        public static List<Item> Items(MainForm f) { return Kit.Get<Data>(f, "data").Items; }

        /// <summary>
        /// Until disposed, answers every window of type T that comes up with the first of its
        /// buttons named in texts (Cancel when none is), and adds the texts it showed to seen.
        /// </summary>
        public static IDisposable Answering<T>(List<List<string>> seen, params string[] texts) where T : Form
        {
            HashSet<T> done = new HashSet<T>();
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 50 };
            t.Tick += delegate
            {
                foreach (T m in Application.OpenForms.OfType<T>().Where(m => m.Visible && done.Add(m)).ToList())
                {
                    seen.Add(Texts(m));
                    Btn b = Kit.All(m).OfType<Btn>().FirstOrDefault(x => texts.Contains(x.Text));
                    if (b != null) Kit.Click(b); else m.DialogResult = DialogResult.Cancel;
                }
            };
            t.Start();
            return new Undo(t.Dispose);
        }

        /// <summary>
        /// Shows form as a dialog and runs act on it once it is on screen (Kit.OnDialog); what act
        /// throws, an assertion too, comes out here after the form has closed.
        /// </summary>
        public static DialogResult Show<T>(T form, Action<T> act) where T : Form
        {
            Exception error = null;
            Kit.OnDialog<T>(f => { try { act(f); } catch (Exception e) { error = e; } });
            DialogResult r = form.ShowDialog();
            if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
            return r;
        }

        public static List<string> Texts(Control c) { return Kit.All(c).Select(x => x.Text).ToList(); }

        class Undo : IDisposable
        {
            readonly Action undo;
            public Undo(Action undo) { this.undo = undo; }
            public void Dispose() { undo(); }
        }
    }

    /// <summary>An HttpListener on a free loopback port that hands each request to handle on its own thread.</summary>
    sealed class Server : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly string Url;
        public readonly List<string> Ranges = new List<string>();

        public Server(Action<HttpListenerContext> handle)
        {
            Url = "http://127.0.0.1:" + FreePort() + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    for (;;)
                    {
                        HttpListenerContext c = listener.GetContext();
                        lock (Ranges) Ranges.Add(c.Request.Headers["Range"]);
                        new Thread(() =>
                        {
                            try { handle(c); } catch (Exception) { }
                            finally { try { c.Response.Close(); } catch (Exception) { } }
                        }) { IsBackground = true }.Start();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        public static int FreePort()
        {
            TcpListener t = new TcpListener(IPAddress.Loopback, 0);
            t.Start();
            int port = ((IPEndPoint)t.LocalEndpoint).Port;
            t.Stop();
            return port;
        }

        public static void Send(HttpListenerResponse r, byte[] b, int from, int to)
        {
            r.OutputStream.Write(b, from, to - from);
            r.OutputStream.Flush();
        }

        public void Dispose() { try { listener.Close(); } catch (Exception) { } }
    }
}
