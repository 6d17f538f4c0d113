/*
 * Manages a per-computer license: it derives a short machine code, sends activation or check
 * requests to a list of license servers, and accepts a reply only when its RSA signature verifies
 * against the built-in public key and its fields match this computer and the request's random
 * nonce. An accepted reply becomes Current and is written as a payload line and a signature line
 * under local application data. LoadSaved later re-verifies that file the same way, but without a
 * nonce. Problem and Explain turn expiry, stale offline checks and server error codes into
 * two-language messages, and BuyUrl builds the purchase page from the first server's address.
 * Painted is a base control that records the screen scale for its subclasses when it paints.
 */
namespace Renravex
{
    using System;
    using System.Collections.Generic;
    using System.Text.RegularExpressions;
    using System.Windows.Forms;
    using System.Net;
    using System.IO;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using System.Web;
    using Microsoft.Win32;
    using System.ComponentModel;
    using System.Reflection.Emit;
    using System.Globalization;
    using System.Diagnostics;
    using System.Web.Configuration;
    using System.Web.Script.Serialization;
    using System.IO.Compression;

    static class License
    {
        /// <summary>
        /// Sent with every request, both as a form field and in the user agent.
        /// </summary>
        public const string Version = "2.8.0";
        /// <summary>
        /// Number of days a verified license may go without a server check; Problem compares it
        /// with the server's check time, so a license last checked eight days ago is flagged even
        /// when it has not expired.
        /// </summary>
        public const int OfflineDays = 7;

        /// <summary>
        /// RSA public key in XML form, loaded by Verify for each check, so only replies signed with
        /// the matching private key are accepted.
        /// </summary>
        const string PublicKey = "<RSAKeyValue><Modulus>ogsQw0ha0t1TurVulMMlwEOw7kkSJlCGRkKXQil9mOaTd5cfKBEEAtBrkrSqeVQ1N3uHqzSBWB0Wa6I34h4dylZrwLCl0quM1Jsven03OGsNotHoDfekZOSTkBcQTlYqbBg7qoaU8sxuaVXATwfzgI1VoEb4LzBubyBENqpDN9CqfpTQBo3bkw/1Lrv3xHFGnbziTa2DMhXnjdM1HTfNjfOwd/KUQTBaCN2srq0JuphOMZ+1pLCTBmiCN46Y6qpDkJWGGMZxSIW7LTaGUp+h4l0p9NzqXKYUtxZMB1sDJhjG5eGs3nC2ov9YG5OEnCOuPpJEg8l0aE/6XBEy6IA3aw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Set only by a successful CallOne that returns a license, and cleared by Forget;
        /// LoadSaved returns its result without setting this.
        /// </summary>
        public static LicenseInfo Current;
	        /// <summary>
	        /// Cache for MachineId, filled on the first call so the registry and the hash are read
	        /// only once.
	        /// </summary>
	        static string machine;

        /// <summary>
        /// The folder may not exist until Save creates it; every read checks File.Exists first.
        /// </summary>
        static string FilePath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ZennoVex", "license.dat");
            }
        }

        // Primary first. If it cannot be reached, the next one is asked.
        static readonly string[] Servers = {
            "https://license.renravex.example/api.php",
            "https://renravex.example/license/api.php",
        };

        /// <summary>
        /// When the environment variable is set it replaces the built-in list entirely; it is split
        /// on commas with no trimming, so spaces around a comma stay in the URL.
        /// </summary>
        internal static string[] ServerUrls
        {
            get
            {
                string defined = Environment.GetEnvironmentVariable("RENRAVEX_LICENSE_URL");
                return string.IsNullOrEmpty(defined) ? Servers : defined.Split(',');
            }
        }

        // The buy page, with this computer's code already in it.
        public static string BuyUrl(string renewKey)
        {
            // Everything after the last slash of the first server URL is replaced by buy, so a
            // server URL ending in /api.php yields a page at /buy in the same folder. The machine
            // code needs no escaping because MachineId yields only hex digits and dashes.
            string baseUrl = ServerUrls[0];
            string url = baseUrl.Substring(0, baseUrl.LastIndexOf('/') + 1) + "buy"
                       + "?machine=" + MachineId() + "&lang=" + (L.En ? "en" : "km");
            // The renew key is escaped and added only when one is given.
            if (!string.IsNullOrEmpty(renewKey))
            {
                url += "&renew=" + Uri.EscapeDataString(renewKey);
            }
            return url;
        }

        public static void OpenBuy(string renewKey)
        {
            try
            {
                // UseShellExecute hands the URL to the shell, which opens it in the default
                // browser.
                Process.Start(new ProcessStartInfo(BuyUrl(renewKey)) { UseShellExecute = true });
            }
            catch (Exception)
            {
                // No browser to open — put the link on the clipboard so it can be pasted.
                try { Clipboard.SetText(BuyUrl(renewKey)); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Returns whole days until the expiry date: an expiry three days from today gives 3, today
        /// or any past date gives 0 through the clamp, and a null license or a date not in
        /// yyyy-MM-dd form gives -1.
        /// </summary>
        public static int DaysLeft(LicenseInfo l)
        {
            DateTime end;
            if (l == null || string.IsNullOrEmpty(l.Expires)
                || !DateTime.TryParseExact(l.Expires, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                     DateTimeStyles.None, out end))
            {
                return -1;
            }
            return Math.Max(0, (int)(end.Date - DateTime.Today).TotalDays);
        }

	        /// <summary>
	        /// A trial is recognised only by a customer name starting with Trial, compared
	        /// case-sensitively; a null customer counts as not a trial.
	        /// </summary>
	        public static bool IsTrial(LicenseInfo l)
	        {
	            return l != null && (l.Customer ?? "").StartsWith("Trial");
	        }

	        /// <summary>
	        /// Builds a code from the Windows machine GUID, or the computer name when that cannot
	        /// be read, so the same PC always gives the same code while different PCs differ.
	        /// </summary>
	        public static string MachineId()
        {
            if (machine != null)
            {
                return machine;
            }
            string seed = null;
            try
            {
                // The 64-bit registry view is opened so a 32-bit process reads the same value as a
                // 64-bit one, instead of the redirected copy.
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                           RegistryView.Registry64))
                using (RegistryKey k = hklm.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography"))
                {
                    if (k != null) { seed = k.GetValue("MachineGuid") as string; }
                }
            }
            catch (Exception) { }
            // Falling back to the computer name whenever the registry value is missing or
            // unreadable means a code is always produced.
            if (string.IsNullOrEmpty(seed)) { seed = Environment.MachineName; }

            byte[] hash;
            using (SHA256 sha = SHA256.Create())
            {
                // Trimming and lower-casing make the code independent of case and surrounding
                // spaces in the seed; a fixed prefix is hashed together with it.
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes("FDDM:" + seed.Trim().ToLowerInvariant()));
            }
            StringBuilder sb = new StringBuilder();
            // Only the first 8 of the 32 hash bytes are used, and a dash goes before bytes 2, 4
            // and 6, giving four groups of four hex digits such as XXXX-XXXX-XXXX-XXXX.
            for (int i = 0; i < 8; i++)
            {
                if (i > 0 && i % 2 == 0) { sb.Append('-'); }
                sb.Append(hash[i].ToString("X2"));
            }
            return machine = sb.ToString();
        }

        // Accept a key however the customer typed it (spaces, lower case, no dashes).
        public static string NormalizeKey(string text)
        {
            // Keeps only ASCII letters and digits after upper-casing. For input fddm ab12-cd34
            // ef56/gh78 the core is FDDMAB12CD34EF56GH78, 20 characters, and the result is
            // FDDM-AB12-CD34-EF56-GH78.
            StringBuilder sb = new StringBuilder();
            string up = (text ?? "").ToUpperInvariant();
            for (int i = 0; i < up.Length; i++)
            {
                char c = up[i];
                if ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')) { sb.Append(c); }
            }
            string core = sb.ToString();
            // Any other length or prefix, including null input, gives an empty string.
            if (core.Length != 20 || !core.StartsWith("FDDM"))
            {
                return "";
            }
	            return "FDDM-" + core.Substring(4, 4) + "-" + core.Substring(8, 4) + "-"
	                 + core.Substring(12, 4) + "-" + core.Substring(16, 4);
	        }

	        /// <summary>
	        /// Checks an RSA signature over the UTF-8 bytes of the payload using SHA-256; bad
	        /// Base64, an unloadable key or any other exception reports false rather than throwing.
	        /// </summary>
	        internal static bool Verify(string payload, string sig)
        {
            try
            {
                byte[] data = Encoding.UTF8.GetBytes(payload);
                byte[] signature = Convert.FromBase64String(sig);
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(
                           new CspParameters(24)))
                {
                    // Keeps the provider from storing the imported key in a persistent key
                    // container.
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(PublicKey);
                    return rsa.VerifyData(data, "SHA256", signature);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a LicenseInfo only from a signed payload of exactly seven pipe-separated fields:
        /// format tag, key, machine code, expiry, Base64 customer name, check time in Unix seconds
        /// and nonce. Any failed check returns null.
        /// </summary>
        static LicenseInfo Read(string payload, string sig, string nonce)
        {
            if (string.IsNullOrEmpty(payload) || string.IsNullOrEmpty(sig)
                || !Verify(payload, sig))
            {
                return null;
            }
            string[] f = payload.Split('|');
            // A payload signed for another computer's code is refused, so a copied license file
            // does not carry over to a different PC.
            if (f.Length != 7 || f[0] != "FDDM1" || f[2] != MachineId())
            {
                return null;
            }
            // A null nonce skips this check; LoadSaved passes null because the saved reply's nonce
            // belonged to an earlier request.
            if (nonce != null && f[6] != nonce)
            {
                return null; // an answer that was replayed, not one asked for now
            }
            long checkedAt;
            if (!long.TryParse(f[5], out checkedAt))
            {
                return null;
            }
            string customer;
            // An undecodable customer name does not reject the license; it becomes empty, which
            // also makes IsTrial false.
            try { customer = Encoding.UTF8.GetString(Convert.FromBase64String(f[4])); }
            catch (Exception) { customer = ""; }

            // Checked holds the server's time in UTC; for example 86400 becomes one day after the
            // Unix epoch.
            return new LicenseInfo
            {
                Key = f[1],
                Machine = f[2],
                Expires = f[3],
                Customer = customer,
                Payload = payload,
                Sig = sig,
                Checked = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(checkedAt),
            };
        }

        // The cached license is only trusted while its signature checks out
        // and it belongs to this PC.
        public static LicenseInfo LoadSaved()
        {
            try
            {
                if (!File.Exists(FilePath)) { return null; }
                string[] lines = File.ReadAllLines(FilePath);
                if (lines.Length < 2) { return null; }
                // Line one is the payload and line two the signature; trimming removes stray
                // whitespace, and the signature must still verify, so an edited payload is
                // rejected.
                return Read(lines[0].Trim(), lines[1].Trim(), null);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the key from the first line without checking the signature, so it still works
        /// after Forget has written its placeholder; an empty file throws on lines[0], and the
        /// catch returns an empty string.
        /// </summary>
        public static string SavedKey()
        {
            try
            {
                if (!File.Exists(FilePath)) { return ""; }
                string[] lines = File.ReadAllLines(FilePath);
                string[] f = lines[0].Split('|');
                return f.Length > 1 ? NormalizeKey(f[1]) : "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Writes the payload and signature exactly as received so that LoadSaved can re-verify
        /// them; exceptions reach the caller.
        /// </summary>
        static void Save(LicenseInfo l)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, l.Payload + "\r\n" + l.Sig + "\r\n");
        }

        /// <summary>
        /// Replaces the file with a placeholder whose tag is not the accepted format and whose
        /// signature line is a dash, so LoadSaved rejects it while SavedKey can still offer the
        /// key. A write failure is ignored, but Current is cleared either way.
        /// </summary>
        public static void Forget(string key)
        {
            try
            {
                File.WriteAllText(FilePath, "FDDM0|" + (key ?? "") + "\r\n-\r\n");
            }
            catch (Exception) { }
            Current = null;
        }

        /// <summary>
        /// True only when the expiry parses and its date is before today; an empty or unparseable
        /// date counts as not expired. l must not be null.
        /// </summary>
        public static bool Expired(LicenseInfo l)
        {
            DateTime end;
            return !string.IsNullOrEmpty(l.Expires) && DateTime.TryParse(l.Expires, out end)
                   && end.Date < DateTime.Today;
        }

        /// <summary>
        /// Returns a message when the license needs attention, or null when there is no license or
        /// nothing is wrong. Expiry is checked before the offline limit, so a license checked eight
        /// days ago that has not expired asks for an internet connection.
        /// </summary>
        public static string Problem(LicenseInfo l)
        {
            if (l == null) { return null; }
            if (Expired(l)) { return Explain("expired"); }
            if ((DateTime.UtcNow - l.Checked).TotalDays > OfflineDays)
            {
                return L.T("ត្រូវភ្ជាប់អ៊ីនធឺណិតដើម្បីពិនិត្យ License (យ៉ាងហោចណាស់ម្តងក្នុង "
                            + OfflineDays + " ថ្ងៃ)",
                           "Connect to the internet to check the license (at least once every "
                            + OfflineDays + " days)");
            }
            return null;
        }

        // Ask the license server about this key and this PC. Every reply comes
        // with a random code chosen by this PC, so an old reply cannot be played back.
        public static LicenseAnswer Call(string action, string key)
        {
            // Keeps the first failed answer so that, when every server fails, the primary server's
            // reason is the one reported.
            LicenseAnswer last = null;
            foreach (string server in ServerUrls)
            {
                LicenseAnswer a = CallOne(server, action, key);
                // Anything but an answer or a refusal means that server did not
                // settle it, so the next one gets a turn.
                if (a.Ok || a.Refused) { return a; }
                if (last == null) { last = a; }
            }
            return last;
        }

        static LicenseAnswer CallOne(string url, string action, string key)
        {
            // Sends one POST and sets Code to server_error, ssl, offline, blocked, the server's
            // own code or bad_signature; on success for any action other than deactivate, the
            // signed license becomes Current and is saved.
            LicenseAnswer result = new LicenseAnswer();
            // The 16 random bytes become a 32-character hex nonce once the dashes BitConverter
            // inserts are removed; Read requires the signed reply to echo it.
            byte[] nonce = new byte[16];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider()) { rng.GetBytes(nonce); }
            string code = BitConverter.ToString(nonce).Replace("-", "");

            // The key and the computer name are escaped; action, machine code, nonce and version
            // are sent as they are.
            string body = "action=" + action
                        + "&key=" + Uri.EscapeDataString(key ?? "")
                        + "&machine=" + MachineId()
                        + "&nonce=" + code
                        + "&version=" + Version
                        + "&pc=" + Uri.EscapeDataString(Environment.MachineName);

            string text;
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                req.UserAgent = "RenravexDownloadManager/" + Version;
                // A 20-second limit on connecting and on reading keeps an unreachable server from
                // stalling the move to the next one.
                req.Timeout = 20000;
                req.ReadWriteTimeout = 20000;
                byte[] data = Encoding.UTF8.GetBytes(body);
                using (Stream s = req.GetRequestStream()) { s.Write(data, 0, data.Length); }
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    text = rd.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                string host = new Uri(url).Host;
                HttpWebResponse http = ex.Response as HttpWebResponse;
                // A reply with an HTTP error status counts as a server error, a TLS trust or
                // secure channel failure as ssl, and anything else, such as a name lookup failure
                // or a timeout, as offline.
                if (http != null)
                {
                    result.Code = "server_error";
                    result.Detail = host + ": HTTP " + (int)http.StatusCode;
                    // The error response is closed here because nothing else reads it.
                    http.Close();
                }
                else if (ex.Status == WebExceptionStatus.TrustFailure
                      || ex.Status == WebExceptionStatus.SecureChannelFailure)
                {
                    result.Code = "ssl";
                    result.Detail = host + ": " + ex.Message;
                }
                else
                {
                    result.Code = "offline";
                    result.Offline = true;
                    result.Detail = host + ": " + ex.Status;
                }
                return result;
            }
            catch (Exception ex)
            {
                // Non-web failures, such as a malformed URL from the environment variable, are
                // also reported as offline.
                result.Code = "offline";
                result.Offline = true;
                result.Detail = ex.Message;
                return result;
            }

            Dictionary<string, object> json;
            try
            {
                json = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
            }
            catch (Exception)
            {
                json = null;
            }
            if (json == null || !json.ContainsKey("ok"))
            {
                // A hosting provider with bot protection answers with its own
                // "verify you are human" page instead of reaching the server.
                result.Code = "blocked";
                // Up to 80 characters of the HTML title are taken so the message names the page
                // that came back in place of JSON.
                Match t = Regex.Match(text ?? "", @"<title>([^<]{0,80})", RegexOptions.IgnoreCase);
                result.Detail = new Uri(url).Host + ": "
                              + (t.Success ? t.Groups[1].Value.Trim() : "not a license answer");
                return result;
            }
            // When ok is missing as a boolean or is false, the server refused; its code, or
            // server_error when it sent none, is passed on.
            if (!(json["ok"] is bool) || !(bool)json["ok"])
            {
                result.Code = json.ContainsKey("code") ? Convert.ToString(json["code"]) : "server_error";
                result.Detail = new Uri(url).Host + ": " + result.Code;
                return result;
            }
            // Deactivation replies carry no license, so success is reported without touching
            // Current or the file.
            if (action == "deactivate")
            {
                result.Ok = true;
                return result;
            }

            string pay = json.ContainsKey("license") ? Convert.ToString(json["license"]) : "";
            string sig = json.ContainsKey("sig") ? Convert.ToString(json["sig"]) : "";
            // Passing this request's nonce rejects a reply replayed from an earlier request.
            LicenseInfo info = Read(pay, sig, code);
            if (info == null)
            {
                result.Code = "bad_signature";
                return result;
            }

            result.Ok = true;
            result.Info = info;
            Current = info;
            // A failed save is ignored, so the license stays usable for this run even when it
            // could not be stored.
            try { Save(info); }
            catch (Exception) { }
            return result;
        }

        /// <summary>
        /// Maps a reply code to a message in both languages; unknown or empty codes fall through to
        /// the generic server-problem text.
        /// </summary>
        public static string Explain(string code)
        {
            switch (code)
            {
                case "not_found":
                    return L.T("Key នេះមិនត្រឹមត្រូវ — សូមពិនិត្យម្តងទៀត",
                               "This key is not valid — please check it");
                case "revoked":
                    return L.T("Key នេះត្រូវបានបិទ — សូមទាក់ទង Renravex",
                               "This key has been stopped — please contact Renravex");
                case "expired":
                    return L.T("License ផុតកំណត់ហើយ — ចុច «ទិញ / បន្ត License» ដើម្បីបន្តប្រើ",
                               "The license has expired — click \"Buy / renew\" to keep using the app");
                case "trial_used":
                    return L.T("កុំព្យូទ័រនេះបានសាកល្បងរួចហើយ — សូមទិញ License ដើម្បីបន្តប្រើ",
                               "This computer has already used its free trial — please buy a license");
                case "trial_off":
                    return L.T("ការសាកល្បងឥតគិតថ្លៃមិនទាន់បើកទេ — សូមទិញ License",
                               "The free trial is not available — please buy a license");
                case "other_machine":
                    return L.T("Key នេះកំពុងប្រើលើកុំព្យូទ័រផ្សេង — ដកវាចេញពីកុំព្យូទ័រនោះសិន ឬទាក់ទង Renravex",
                               "This key is in use on another computer — remove it there first or contact Renravex");
                case "not_activated":
                    return L.T("Key នេះត្រូវបានដកចេញពីកុំព្យូទ័រនេះ — សូមបញ្ចូលម្តងទៀត",
                               "This key was removed from this computer — please enter it again");
                case "offline":
                    return L.T("ភ្ជាប់ទៅ renravex.example មិនបាន — សូមពិនិត្យអ៊ីនធឺណិត",
                               "Cannot reach renravex.example — please check the internet connection");
                case "ssl":
                    return L.T("SSL របស់ license.renravex.example មិនទាន់ត្រឹមត្រូវ — Run AutoSSL ក្នុង cPanel",
                               "license.renravex.example has no valid SSL yet — run AutoSSL in cPanel");
                case "blocked":
                    return L.T("Hosting បិទមិនឲ្យកម្មវិធីភ្ជាប់ (Bot Protection) — សុំ Hosting អនុញ្ញាត license.renravex.example",
                               "The hosting is blocking the app (bot protection) — ask the host to allow license.renravex.example");
                case "bad_request":
                    return L.T("Server មិនយល់សំណើ — សូមទាក់ទង Renravex",
                               "The server did not understand the request — please contact Renravex");
                case "bad_signature":
                    return L.T("ចម្លើយពី Server មិនត្រឹមត្រូវ", "The server's answer could not be verified");
                default:
                    return L.T("Server License មានបញ្ហា — សូមព្យាយាមម្តងទៀតពេលក្រោយ",
                               "The license server has a problem — please try again later");
            }
        }
    }

    /// <summary>
    /// Base for owner-drawn controls, which are double-buffered, drawn entirely in the paint
    /// message and redrawn on every resize.
    /// </summary>
    class Painted : Control
    {
        /// <summary>
        /// Screen scale relative to 96 DPI; it stays 1 until the first paint.
        /// </summary>
        protected float S = 1f;

        public Painted()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        /// <summary>
        /// Converts a length designed at 96 DPI to pixels, truncating: at 144 DPI S is 1.5, so
        /// Px(10) is 15.
        /// </summary>
        protected int Px(float v)
        {
            return (int)(v * S);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Subclasses must call base.OnPaint before drawing so that S and the cleared
            // background are in place first.
            S = e.Graphics.DpiX / 96f;
            e.Graphics.Clear(BackColor);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        }
    }
}
