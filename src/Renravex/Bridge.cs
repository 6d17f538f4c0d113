/*
 * The way in from the browser. Chrome or Edge starts this program as a native-messaging host
 * (NativeHost): each message comes on standard input as a 4-byte little-endian length and UTF-8
 * JSON, and gets an answer framed the same way. The host passes each message on to the running app
 * through Bridge, one JSON line over a loopback TCP connection that the app answers with "ok"; a
 * second start of the app uses the same way to ask the first to show itself. Register writes the
 * host's manifest and its registration for both browsers, and AutoStart the start with Windows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Renravex
{
    internal static class Bridge
    {
        /// <summary>The port on this machine where the running app listens.</summary>
        const int Port = 47615;

        /// <summary>
        /// Calls onMessage, on a background thread, for every message that Send delivers while the
        /// app runs. When the port is taken, another copy already listens and nothing is done.
        /// </summary>
        public static void Listen(Action<Dictionary<string, object>> onMessage)
        {
            TcpListener server = new TcpListener(IPAddress.Loopback, Port);
            try { server.Start(); }
            catch (Exception) { return; }
            new Thread(delegate()
            {
                JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                while (true)
                {
                    try
                    {
                        using (TcpClient client = server.AcceptTcpClient())
                        {
                            client.ReceiveTimeout = client.SendTimeout = 5000;
                            NetworkStream s = client.GetStream();
                            Dictionary<string, object> msg = json.Deserialize<Dictionary<string, object>>(
                                new StreamReader(s, Encoding.UTF8).ReadLine() ?? "");
                            if (msg == null) continue;
                            onMessage(msg);
                            s.Write(Encoding.ASCII.GetBytes("ok\n"), 0, 3);
                        }
                    }
                    catch (Exception) { }
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>True only when the listening app took the message within the time given.</summary>
        public static bool Send(string json, int timeoutMs)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    if (!client.ConnectAsync(IPAddress.Loopback, Port).Wait(timeoutMs)) return false;
                    client.ReceiveTimeout = client.SendTimeout = timeoutMs;
                    NetworkStream s = client.GetStream();
                    byte[] data = Encoding.UTF8.GetBytes(json + "\n");
                    s.Write(data, 0, data.Length);
                    return new StreamReader(s, Encoding.ASCII).ReadLine() == "ok";
                }
            }
            catch (Exception) { return false; }
        }
    }

    internal static class NativeHost
    {
        const string Name = "com.renravex.downloader";

        /// <summary>Chrome and Edge start a host with the calling extension's origin first.</summary>
        public static bool IsHostCall(string[] args)
        {
            return args.Length > 0 && args[0].StartsWith("chrome-extension://", StringComparison.OrdinalIgnoreCase);
        }

        public static void Run()
        {
            Stream input = Console.OpenStandardInput(), output = Console.OpenStandardOutput();
            JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            byte[] head;
            while ((head = Read(input, 4)) != null)
            {
                byte[] body = Read(input, BitConverter.ToInt32(head, 0));
                if (body == null) return;
                bool ok = false;
                try
                {
                    string text = Encoding.UTF8.GetString(body);
                    Dictionary<string, object> msg = json.Deserialize<Dictionary<string, object>>(text);
                    if (msg.ContainsKey("ext")) InstaLogin.RememberBrowser(Convert.ToString(msg["ext"]));
                    if (msg.ContainsKey("type") && Convert.ToString(msg["type"]) == "logins")
                    {
                        // The cookies stay in this process; the app only hears which sites were saved.
                        Dictionary<string, object> sites = msg.ContainsKey("sites") ? msg["sites"] as Dictionary<string, object> : null;
                        List<string> saved = sites == null ? new List<string>() : InstaLogin.SaveFromBrowser(sites);
                        text = json.Serialize(new Dictionary<string, object> { { "type", "logins" }, { "sites", string.Join(", ", saved) } });
                    }
                    ok = Bridge.Send(text, 3000);
                }
                catch (Exception) { }
                byte[] answer = Encoding.UTF8.GetBytes(json.Serialize(new Dictionary<string, object> { { "ok", ok } }));
                output.Write(BitConverter.GetBytes(answer.Length), 0, 4);
                output.Write(answer, 0, answer.Length);
                output.Flush();
            }
        }

        /// <summary>Exactly count bytes, or null when the input ends first.</summary>
        static byte[] Read(Stream s, int count)
        {
            if (count < 0) return null;
            byte[] data = new byte[count];
            for (int got = 0, n; got < count; got += n)
                if ((n = s.Read(data, got, count - got)) <= 0) return null;
            return data;
        }

        /// <summary>
        /// Writes the host manifest beside downloads.json and points Chrome's and Edge's per-user
        /// registration at it. The allowed extension is the one loaded unpacked from the Extension
        /// folder beside the program, whose id the browser derives from that folder's path.
        /// </summary>
        public static void Register()
        {
            try
            {
                string manifest = Path.Combine(Store.Dir, Name + ".json");
                string extension = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "Extension");
                Directory.CreateDirectory(Store.Dir);
                File.WriteAllText(manifest, new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
                    { "name", Name }, { "description", "Renravex Downloader" },
                    { "path", Application.ExecutablePath }, { "type", "stdio" },
                    { "allowed_origins", new[] { "chrome-extension://" + ExtensionId(extension) + "/" } } }));
                foreach (string browser in new[] { @"Software\Google\Chrome", @"Software\Microsoft\Edge" })
                {
                    using (RegistryKey k = Registry.CurrentUser.CreateSubKey(browser + @"\NativeMessagingHosts\" + Name))
                        k.SetValue("", manifest);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// An unpacked extension's id: the SHA-256 of its folder path (UTF-16, drive letter upper
        /// case), of which the first 16 bytes are written as hex digits shifted to the letters a to p.
        /// </summary>
        static string ExtensionId(string folder)
        {
            if (folder.Length > 1 && folder[1] == ':') folder = char.ToUpperInvariant(folder[0]) + folder.Substring(1);
            byte[] hash;
            using (SHA256 sha = SHA256.Create()) hash = sha.ComputeHash(Encoding.Unicode.GetBytes(folder));
            StringBuilder id = new StringBuilder();
            for (int i = 0; i < 16; i++) id.Append((char)('a' + (hash[i] >> 4))).Append((char)('a' + (hash[i] & 15)));
            return id.ToString();
        }

        /// <summary>Adds or removes the current user's start with Windows, in the tray.</summary>
        public static void AutoStart(bool on)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                {
                    if (on) k.SetValue("Renravex", "\"" + Application.ExecutablePath + "\" --tray");
                    else k.DeleteValue("Renravex", false);
                }
            }
            catch (Exception) { }
        }
    }
}
