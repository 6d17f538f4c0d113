/*
 * Asks the maker's server which version of the app is current and fetches its installer. The
 * server's pages sit beside the licence API, so one address (RENRAVEX_LICENSE_URL) moves them all:
 * Page builds them the way License.BuyUrl builds the shop page. The update answer is JSON with
 * version, notes, url (absolute or relative to the answer) and required.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace Renravex
{
    internal class UpdateInfo
    {
        public string Version;
        public string Notes;
        public string Url;
        public bool Required;
    }

    internal static class Updater
    {
        /// <summary>
        /// Empty after a check that got an answer, the reason after one that did not.
        /// </summary>
        public static string LastError = "";

        /// <summary>The address of one of the maker's pages, in the licence server's folder.</summary>
        internal static string Page(string name)
        {
            string baseUrl = License.ServerUrls[0];
            return baseUrl.Substring(0, baseUrl.LastIndexOf('/') + 1) + name;
        }

        /// <summary>Reads one of the maker's JSON pages; throws when it cannot.</summary>
        internal static Dictionary<string, object> Json(string name)
        {
            using (WebClient c = new WebClient { Encoding = Encoding.UTF8 })
            {
                c.Headers["User-Agent"] = "RenravexDownloadManager/" + AppVersion.Text;
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(c.DownloadString(Page(name)));
            }
        }

        /// <summary>A field of such a page as text, "" when it is missing or null.</summary>
        internal static string Text(Dictionary<string, object> d, string key)
        {
            return d.ContainsKey(key) && d[key] != null ? Convert.ToString(d[key]) : "";
        }

        /// <summary>Returns the newer version, or null when this one is current or the check failed.</summary>
        public static UpdateInfo Check()
        {
            try
            {
                Dictionary<string, object> d = Json("update");
                Version current = new Version(Text(d, "version"));
                LastError = "";
                if (current <= new Version(AppVersion.Text)) return null;
                return new UpdateInfo
                {
                    Version = Text(d, "version"),
                    Notes = Text(d, "notes"),
                    Url = new Uri(new Uri(Page("update")), Text(d, "url")).AbsoluteUri,
                    Required = d.ContainsKey("required") && d["required"] is bool && (bool)d["required"],
                };
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return null;
            }
        }

        /// <summary>Downloads the installer into the temporary folder and returns its path.</summary>
        public static string Download(UpdateInfo update, Action<int> percent)
        {
            string name = Files.SafeName(Path.GetFileName(new Uri(update.Url).AbsolutePath));
            string path = Path.Combine(Path.GetTempPath(), name);
            Engine.Get(update.Url, path, percent);
            return path;
        }

        public static void Install(string path)
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
    }
}
