/*
 * Builds and runs command lines for the bundled yt-dlp and gallery-dl tools, and installs or
 * updates those tools plus Deno and FFmpeg in a "tools" folder beside the program. URL tests pick
 * the tool. Instagram profiles, TikTok photo posts (and TikTok profiles when photos are wanted)
 * and Facebook gallery pages go to gallery-dl, and anything else goes to yt-dlp with tagged print
 * lines that its output reader can pick out. Probe and Parse run yt-dlp once for JSON metadata and
 * reduce it to a title, an entry count and the offered video heights. Setup downloads the tools
 * over HTTP and records each installed release tag in versions.txt, which ToolVersions reads back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Renravex
{
    static class Engine
    {
        /// <summary>
        /// Every tool executable, downloaded archive and the versions file live here, and Tool puts
        /// this folder first on the child process PATH.
        /// </summary>
        public static readonly string Tools = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools");

        static string Exe(string n) { return Path.Combine(Tools, n + ".exe"); }
        /// <summary>
        /// gallery-dl is not checked here, so a missing gallery-dl does not block the other
        /// downloads; Setup likewise only logs its failures.
        /// </summary>
        public static bool Ready() { return File.Exists(Exe("yt-dlp")) && File.Exists(Exe("deno")) && File.Exists(Exe("ffmpeg")) && File.Exists(Exe("ffprobe")); }

        /// <summary>
        /// Quotes one argument with the Windows command-line escaping rules. Backslashes are
        /// counted and only doubled when a quote follows them, so C:\dir\ becomes "C:\dir\\" and
        /// a"b becomes "a\"b".
        /// </summary>
        public static string Quote(string a)
        {
            StringBuilder s = new StringBuilder("\"");
            int back = 0;
            foreach (char c in a)
            {
                if (c == '\\') back++;
                else
                {
                    // A literal quote needs its run of backslashes doubled plus one more backslash
                    // to escape the quote itself; other characters keep the run unchanged.
                    if (c == '"') s.Append('\\', back * 2 + 1); else s.Append('\\', back);
                    back = 0;
                    s.Append(c);
                }
            }
            // Trailing backslashes sit before the closing quote, so they are doubled to keep that
            // quote from being escaped.
            s.Append('\\', back * 2).Append('"');
            return s.ToString();
        }

        public static bool IsInstagramProfile(string url)
        {
            // The lookahead rejects first path segments that are posts, reels, stories and
            // similar, so only a user name path, optionally followed by /reels, counts as a
            // profile.
            return Regex.IsMatch(url, @"^https?://(www\.)?instagram\.com/(?!(p|reel|reels|tv|stories|share|explore)(/|\?|$))[A-Za-z0-9._]+(/reels)?/?(\?.*)?$");
        }

        public static bool IsFacebookGallery(string url)
        {
            // Group 1 captures everything after the domain up to any fragment. Subdomains such as
            // m. or web. are accepted.
            Match m = Regex.Match(url ?? "", @"^https?://(?:[\w-]+\.)?facebook\.com/([^#]*)$", RegexOptions.IgnoreCase);
            if (!m.Success) return false;
            string rest = m.Groups[1].Value;
            if (rest == "" || rest.StartsWith("?")) return false;
            // Single videos, reels, watch pages, login or marketplace pages, and a group address
            // that ends right after the group name are not galleries.
            if (Regex.IsMatch(rest, @"^(watch|reel|reels|share|stories|story\.php|login|marketplace|gaming|live|events|groups/[^/?]+/?(\?|$))(/|\?|$)", RegexOptions.IgnoreCase)) return false;
            if (Regex.IsMatch(rest, @"(^|/)videos?/", RegexOptions.IgnoreCase)) return false;
            return true;
        }

        public static bool IsTikTokProfile(string url) { return Regex.IsMatch(url ?? "", @"^https?://(www\.)?tiktok\.com/@[\w.-]+/?(\?.*)?$", RegexOptions.IgnoreCase); }
        public static bool IsTikTokPhoto(string url) { return Regex.IsMatch(url ?? "", @"^https?://(www\.)?tiktok\.com/@[\w.-]+/photo/\d+", RegexOptions.IgnoreCase); }

        public static bool IsGallery(string url) { return IsInstagramProfile(url) || IsFacebookGallery(url) || IsTikTokPhoto(url); }
        /// <summary>
        /// A TikTok profile counts as a gallery only when the item asks for photos, matching the
        /// branch condition in Command.
        /// </summary>
        public static bool IsGallery(Item i) { return IsGallery(i.Url) || (i.Photos && IsTikTokProfile(i.Url)); }

        /// <summary>
        /// Only the URL shapes that gallery-dl handles with a login return a site. TikTok and plain
        /// video links give null.
        /// </summary>
        public static WebSite LoginSite(string url)
        {
            if (IsInstagramProfile(url)) return WebSite.Instagram;
            if (IsFacebookGallery(url)) return WebSite.Facebook;
            return null;
        }

        /// <summary>
        /// This is a loose substring match on the lowercased URL, so any link mentioning the domain
        /// matches, unlike the strict regex tests above.
        /// </summary>
        public static WebSite SiteOf(string url)
        {
            string u = (url ?? "").ToLowerInvariant();
            if (u.Contains("instagram.com")) return WebSite.Instagram;
            if (u.Contains("facebook.com") || u.Contains("fb.watch")) return WebSite.Facebook;
            if (u.Contains("tiktok.com")) return WebSite.TikTok;
            return null;
        }

        /// <summary>
        /// Gives the name of the per-page download folder. An id= or set= query value wins, so
        /// profile.php?id=123 gives "123". Otherwise a people/ segment or the first path segment is
        /// used, percent-decoded, with "Facebook" when nothing is found.
        /// </summary>
        static string FacebookName(string url)
        {
            Match m = Regex.Match(url, @"[?&](?:id|set)=([^&#]+)");
            if (m.Success) return m.Groups[1].Value;
            Match p = Regex.Match(url, @"facebook\.com/(?:people/([^/?#]+)|([^/?#]+))", RegexOptions.IgnoreCase);
            string name = p.Groups[1].Success ? p.Groups[1].Value : p.Groups[2].Value;
            return name == "" ? "Facebook" : Uri.UnescapeDataString(name);
        }

        /// <summary>
        /// Picks gallery-dl or yt-dlp from the URL, in the same order as the tests above, and
        /// builds its argument list from the options. The result is a start info ready for
        /// Process.Start with both output streams redirected.
        /// </summary>
        public static ProcessStartInfo Command(string url, Options o)
        {
            List<string> a = new List<string>();
            string tool;
            if (IsInstagramProfile(url))
            {
                tool = "gallery-dl";
                // Only mp4 files are kept from the profile, into a fixed Instagram subfolder of
                // the download folder.
                a.AddRange(new[] { "-D", Path.Combine(o.Folder, "Instagram"), "--filter", "extension == 'mp4'" });
                AddCookies(a, o);
                // Limit 5 becomes "--range 1-5", which takes the first five items. Zero or less
                // means no limit.
                if (o.Limit > 0) a.AddRange(new[] { "--range", "1-" + o.Limit });
                int q = url.IndexOf('?');
                // The query string is dropped before the URL is passed on.
                a.Add(q < 0 ? url : url.Substring(0, q));
            }
            else if (IsTikTokPhoto(url) || (o.Photos && IsTikTokProfile(url)))
            {
                tool = "gallery-dl";
                Match m = Regex.Match(url, @"tiktok\.com/@([\w.-]+)", RegexOptions.IgnoreCase);
                // Photos go into TikTok/<user>, with video and audio downloads turned off so only
                // images are saved.
                a.AddRange(new[] { "-D", Path.Combine(o.Folder, "TikTok", Files.SafeName(m.Groups[1].Value)), "-o", "videos=false", "-o", "audio=false" });
                AddCookies(a, o);
                if (o.Limit > 0) a.AddRange(new[] { "--range", "1-" + o.Limit });
                int q = url.IndexOf('?');
                a.Add(q < 0 ? url : url.Substring(0, q));
            }
            else if (IsFacebookGallery(url))
            {
                tool = "gallery-dl";
                string dir = Path.Combine(o.Folder, "Facebook", Files.SafeName(FacebookName(url)));
                a.AddRange(new[] { "-D", dir, "-o", "include=avatar,photos,albums" });
                AddCookies(a, o);
                if (o.Limit > 0) a.AddRange(new[] { "--range", "1-" + o.Limit });
                // Tracking parameters are removed. If the first one removed was the one after '?',
                // the next parameter is left starting with '&'.
                string u = Regex.Replace(url, @"[?&](mibextid|rdid|share_url|__cft__\[0\]|__tn__|ref|sfnsn|_rdr|paipv|eav|sk)=[^&#]*", "");
                // Restores a valid query: ".../x?mibextid=1&id=5" becomes ".../x&id=5" after
                // removal, and this turns it into ".../x?id=5".
                if (!u.Contains("?") && u.Contains("&"))
                {
                    int q = u.IndexOf('&');
                    u = u.Substring(0, q) + "?" + u.Substring(q + 1);
                }
                a.Add(u);
            }
            else
            {
                tool = "yt-dlp";
                a.AddRange(new[] {
                    "--encoding", "utf-8", "--ffmpeg-location", Tools, "--windows-filenames", "--no-mtime", "--ignore-errors", "--newline", "--no-quiet", "--progress",
                    "--print", "before_dl:@@T %(title)s",
                    "--print", "before_dl:@@I %(extractor_key)s|%(id)s|%(thumbnail)s",
                    "--print", "before_dl:@@L %(playlist_title,playlist|)s",
                    "--print", "after_move:@@U %(webpage_url)s",
                    "--print", "after_move:@@F %(filepath)s",
                    "--progress-template", "download:@@P %(progress.downloaded_bytes|)s|%(progress.total_bytes,progress.total_bytes_estimate|)s|%(progress.speed|)s|%(progress.eta|)s|%(info.playlist_index|)s|%(info.n_entries|)s",
                    "-P", o.Folder, "-o", "%(extractor_key)s/%(uploader|Unknown)s/%(title).60B [%(id)s].%(ext)s" });
                a.Add(o.Playlist ? "--yes-playlist" : "--no-playlist");
                if (o.Limit > 0) a.AddRange(new[] { "--playlist-end", o.Limit.ToString() });
                if (o.Force) a.Add("--force-overwrites");
                // The archive file makes yt-dlp skip ids it has already saved. It is left out when
                // forcing, because both together would conflict.
                if (o.Skip && !o.Force) a.AddRange(new[] { "--download-archive", Path.Combine(o.Folder, "downloaded.txt") });
                if (o.Quality == "mp3")
                {
                    a.AddRange(new[] { "-x", "--audio-format", "mp3", "--audio-quality", "0" });
                }
                else
                {
                    // Quality "720" gives "res:720,vcodec:h264,acodec:aac", which prefers formats
                    // up to 720p and then H.264 and AAC. "best" sorts by resolution alone.
                    string sort = (o.Quality == "best" ? "res" : "res:" + o.Quality) + ",vcodec:h264,acodec:aac";
                    a.AddRange(new[] { "-f", "bv*+ba/b", "-S", sort, "--merge-output-format", "mp4" });
                }
                AddCookies(a, o);
                // "--" ends option parsing, so a URL that starts with '-' is not read as an
                // option.
                a.Add("--");
                a.Add(url);
            }
            return Tool(tool, a);
        }

        /// <summary>
        /// Every argument is quoted and joined with spaces into one command line.
        /// </summary>
        static ProcessStartInfo Tool(string tool, List<string> a)
        {
            StringBuilder s = new StringBuilder();
            foreach (string t in a) s.Append(Quote(t)).Append(' ');
            ProcessStartInfo p = new ProcessStartInfo(Exe(tool), s.ToString()) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
            // Forces UTF-8 text from the Python-based tools so it matches the UTF-8 stream
            // decoding set above.
            p.EnvironmentVariables["PYTHONUTF8"] = "1";
            // Prepending the tools folder lets yt-dlp find deno, ffmpeg and ffprobe without extra
            // paths.
            p.EnvironmentVariables["PATH"] = Tools + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            return p;
        }

        /// <summary>
        /// Runs yt-dlp with -J and --flat-playlist for a single JSON document without downloading.
        /// Playlist entries are left unresolved, which keeps the run quick.
        /// </summary>
        public static MediaInfo Probe(string url, Options o)
        {
            List<string> a = new List<string> { "--encoding", "utf-8", "-J", "--flat-playlist", "--no-warnings" };
            a.Add(o.Playlist ? "--yes-playlist" : "--no-playlist");
            AddCookies(a, o);
            a.Add("--");
            a.Add(url);
            using (Process p = Process.Start(Tool("yt-dlp", a)))
            {
                // Both streams are read at once so neither pipe can fill up and stall the child
                // while the other is waited on.
                Task<string> output = p.StandardOutput.ReadToEndAsync();
                Task<string> error = p.StandardError.ReadToEndAsync();
                if (!p.WaitForExit(90000)) { p.Kill(); throw new TimeoutException("Timed out"); }
                // After the timed wait succeeds, this call with no timeout also waits for the
                // asynchronous reads of redirected output to finish.
                p.WaitForExit();
                if (p.ExitCode != 0) throw new IOException(error.Result.Trim());
                return Parse(output.Result);
            }
        }

        /// <summary>
        /// Reads only title, entries and formats from the JSON. Heights become a list of distinct
        /// values of at least 144, largest first.
        /// </summary>
        public static MediaInfo Parse(string json)
        {
            JavaScriptSerializer s = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            IDictionary<string, object> root = (IDictionary<string, object>)s.DeserializeObject(json);
            MediaInfo m = new MediaInfo();
            object v;
            if (root.TryGetValue("title", out v)) m.Title = v as string;
            // The entry count is only set when "entries" is present, which for a single video it
            // normally is not.
            if (root.TryGetValue("entries", out v) && v is System.Collections.IEnumerable) m.Count = ((System.Collections.IEnumerable)v).Cast<object>().Count();
            if (root.TryGetValue("formats", out v) && v is System.Collections.IEnumerable)
                foreach (object f in (System.Collections.IEnumerable)v)
                {
                    IDictionary<string, object> fm = f as IDictionary<string, object>;
                    object h;
                    // Formats with no whole-number height, such as audio-only ones, are skipped.
                    if (fm == null || !fm.TryGetValue("height", out h) || !(h is int)) continue;
                    object vc, w;
                    if (fm.TryGetValue("vcodec", out vc) && (vc as string) == "none") continue;
                    int height = (int)h;
                    // Using the smaller side makes a 1080x1920 portrait video count as 1080,
                    // matching how resolution labels usually read.
                    if (fm.TryGetValue("width", out w) && w is int && (int)w > 0) height = Math.Min(height, (int)w);
                    if (height >= 144 && !m.Heights.Contains(height)) m.Heights.Add(height);
                }
            m.Heights.Sort();
            m.Heights.Reverse();
            return m;
        }

        /// <summary>
        /// The value "firefox" means reading cookies from that browser's profile; any other
        /// non-empty value is taken as a cookies file path.
        /// </summary>
        static void AddCookies(List<string> a, Options o)
        {
            if (o.Cookies == "firefox") a.AddRange(new[] { "--cookies-from-browser", "firefox" });
            else if (!string.IsNullOrEmpty(o.Cookies)) a.AddRange(new[] { "--cookies", o.Cookies });
        }

        /// <summary>
        /// Streams the URL to dest.part and only renames it to dest after the whole body arrived,
        /// so a failed transfer never replaces an existing file.
        /// </summary>
        internal static void Get(string url, string dest, Action<int> progress)
        {
            HttpWebRequest w = (HttpWebRequest)WebRequest.Create(url);
            w.UserAgent = "ZennoVex/2.0";
            w.Timeout = 30000;
            w.ReadWriteTimeout = 60000;
            string part = dest + ".part";
            using (WebResponse r = w.GetResponse())
            using (Stream s = r.GetResponseStream())
            using (FileStream f = File.Create(part))
            {
                long total = r.ContentLength, done = 0;
                byte[] buf = new byte[81920];
                int n, last = -1;
                while ((n = s.Read(buf, 0, buf.Length)) > 0)
                {
                    f.Write(buf, 0, n);
                    done += n;
                    // Percent of ContentLength. 81920 of 1,000,000 bytes reports 8. With an
                    // unknown length (-1) it stays at 0.
                    int p = total > 0 ? (int)(done * 100 / total) : 0;
                    // The callback fires only when the whole percent changes, not on every 80 KB
                    // block.
                    if (p != last) { last = p; progress(p); }
                }
                // A stream that ends early with a known length throws, leaving the .part file
                // behind and dest untouched.
                if (total > 0 && done != total) throw new IOException("Incomplete download: " + url);
            }
            if (File.Exists(dest)) File.Delete(dest);
            File.Move(part, dest);
        }

        /// <summary>
        /// Matches entries by bare file name, ignoring their folders inside the archive, and
        /// extracts them flat into the tools folder with overwrite. The archive is then deleted
        /// even if no entry matched.
        /// </summary>
        static void Unzip(string zip, params string[] names)
        {
            using (ZipArchive z = ZipFile.OpenRead(zip))
                foreach (ZipArchiveEntry e in z.Entries)
                    foreach (string name in names)
                        if (string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase)) e.ExtractToFile(Path.Combine(Tools, name), true);
            File.Delete(zip);
        }

        static string VersionsFile { get { return Path.Combine(Tools, "versions.txt"); } }

        /// <summary>
        /// Parses key=value lines. Lines without '=' or starting with it are ignored, a repeated
        /// key keeps its last value, and any read error gives what was parsed so far.
        /// </summary>
        static Dictionary<string, string> ReadVersions()
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            try
            {
                if (File.Exists(VersionsFile))
                    foreach (string l in File.ReadAllLines(VersionsFile))
                    {
                        int i = l.IndexOf('=');
                        if (i > 0) d[l.Substring(0, i).Trim()] = l.Substring(i + 1).Trim();
                    }
            }
            catch (Exception) { }
            return d;
        }

        static void WriteVersions(Dictionary<string, string> d)
        {
            try { File.WriteAllLines(VersionsFile, d.Select(kv => kv.Key + "=" + kv.Value).ToArray()); }
            catch (Exception) { }
        }

        static string Api(string url)
        {
            using (WebClient c = new WebClient())
            {
                c.Headers["User-Agent"] = "RenravexDownloadManager";
                c.Headers["Accept"] = "application/json";
                return c.DownloadString(url);
            }
        }

        /// <summary>
        /// Regex lookup of a string-valued JSON property. The first match anywhere in the text
        /// wins, and null means not found.
        /// </summary>
        static string Field(string json, string name)
        {
            Match m = Regex.Match(json, "\"" + name + "\"\\s*:\\s*\"([^\"]+)\"");
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>
        /// Installs or updates one tool and returns whether it downloaded. When only missing tools
        /// are wanted, an existing one is left alone. A failed lookup of the latest tag skips an
        /// installed tool but still installs a missing one with a null tag. A matching recorded tag
        /// means it is up to date.
        /// </summary>
        static bool Refresh(string name, bool onlyMissing, Dictionary<string, string> versions,
            Func<string> latest, Action<string> download, Action<string> log)
        {
            bool missing = !File.Exists(Exe(name));
            if (onlyMissing && !missing) return false;
            string tag = null;
            try { tag = latest(); }
            catch (Exception ex) { log(name + ": " + ex.Message); if (!missing) return false; }
            string installed;
            if (!missing && tag != null && versions.TryGetValue(name, out installed) && installed == tag) return false;
            download(tag);
            if (tag != null) versions[name] = tag;
            WriteVersions(versions);
            log(name + " " + (tag ?? "latest") + " installed");
            return true;
        }

        /// <summary>
        /// With update false, only absent tools are fetched. Failures for yt-dlp, Deno and FFmpeg
        /// propagate to the caller, while gallery-dl failures are only logged. The returned list
        /// names what was installed.
        /// </summary>
        public static List<string> Setup(bool update, Action<string, int> report, Action<string> log)
        {
            // Forces TLS 1.2 for the release downloads and API calls.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Directory.CreateDirectory(Tools);
            Dictionary<string, string> versions = ReadVersions();
            List<string> updated = new List<string>();
            bool onlyMissing = !update;

            if (Refresh("yt-dlp", onlyMissing, versions,
                () => Field(Api("https://api.github.com/repos/yt-dlp/yt-dlp/releases/latest"), "tag_name"),
                tag => Get("https://github.com/yt-dlp/yt-dlp/releases/latest/download/yt-dlp.exe", Exe("yt-dlp"), p => report("yt-dlp", p)), log))
                updated.Add(("yt-dlp " + Get(versions, "yt-dlp")).Trim());

            if (Refresh("deno", onlyMissing, versions,
                () => Field(Api("https://api.github.com/repos/denoland/deno/releases/latest"), "tag_name"),
                tag =>
                {
                    string zip = Path.Combine(Tools, "deno.zip");
                    Get("https://github.com/denoland/deno/releases/latest/download/deno-x86_64-pc-windows-msvc.zip", zip, p => report("Deno", p));
                    Unzip(zip, "deno.exe");
                }, log))
                updated.Add(("Deno " + Get(versions, "deno")).Trim());

            // FFmpeg has no version check. It is fetched only when either executable is missing,
            // even when updating.
            if (!File.Exists(Exe("ffmpeg")) || !File.Exists(Exe("ffprobe")))
            {
                string zip = Path.Combine(Tools, "ffmpeg.zip");
                Get("https://github.com/yt-dlp/FFmpeg-Builds/releases/download/latest/ffmpeg-master-latest-win64-gpl.zip", zip, p => report("FFmpeg", p));
                Unzip(zip, "ffmpeg.exe", "ffprobe.exe");
                updated.Add("FFmpeg");
            }

            try
            {
                // Set by the lookup lambda and read by the download lambda, which relies on
                // Refresh calling latest before download.
                string url = null;
                if (Refresh("gallery-dl", onlyMissing, versions,
                    () =>
                    {
                        string json = Api("https://codeberg.org/api/v1/repos/mikf/gallery-dl/releases/latest");
                        Match m = Regex.Match(json, "\"browser_download_url\"\\s*:\\s*\"(https://[^\"]+/gallery-dl\\.exe)\"");
                        if (!m.Success) throw new IOException("gallery-dl.exe not found");
                        url = m.Groups[1].Value;
                        return Field(json, "tag_name");
                    },
                    tag => { if (url == null) throw new IOException("gallery-dl: no download address"); Get(url, Exe("gallery-dl"), p => report("gallery-dl", p)); }, log))
                    updated.Add(("gallery-dl " + Get(versions, "gallery-dl")).Trim());
            }
            catch (Exception ex) { log("gallery-dl: " + ex.Message); }

            return updated;
        }

        /// <summary>
        /// Returns the recorded tag or an empty string, which the callers' Trim then removes.
        /// </summary>
        static string Get(Dictionary<string, string> d, string key) { string v; return d.TryGetValue(key, out v) ? v : ""; }

        public static string ToolVersions()
        {
            Dictionary<string, string> d = ReadVersions();
            return string.Join("  ·  ", d.Select(kv => kv.Key + " " + kv.Value).ToArray());
        }
    }
}
