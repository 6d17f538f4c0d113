/*
 * The add dialog, where every way of adding links ends: the links field (one or many, any text),
 * the folder, the quality, a whole-playlist tick and a preview line. For a single link the preview
 * asks the caller's probe, which answers later on the UI thread; a newer edit makes an older answer
 * stale. OK is given by Download or by Later, which adds the items paused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Renravex {
class AddDialog : Dark {
    /// <summary>The values Engine.Command understands, in the order of the quality choices.</summary>
    static readonly string[] Qualities = { "best", "2160", "1440", "1080", "720", "480", "360", "mp3" };
    readonly Field links, folder;
    readonly Select quality;
    readonly Check playlist;
    readonly Caption preview;
    readonly Func<string, string, bool, Action<MediaInfo, string>, bool> probe;
    readonly Timer wait = new Timer { Interval = 700 };
    /// <summary>The link, quality and playlist choice that the preview shows or is checking.</summary>
    string probed;
    public bool Later;

    /// <summary>Every http and https link in the text, each once, in the order found.</summary>
    public static IEnumerable<string> Find(string text) {
        HashSet<string> seen = new HashSet<string>();
        foreach (Match m in Regex.Matches(text ?? "", @"https?://[^\s""'<>]+", RegexOptions.IgnoreCase)) {
            string url = m.Value.TrimEnd('.', ',', ';', ':', '!', '?', ')', ']', '}');
            if (seen.Add(url)) yield return url;
        }
    }

    public AddDialog(string preset, string folder, Func<string, string, bool, Action<MediaInfo, string>, bool> probe)
        : base(L.T("ដាក់ Link ថ្មី", "Add link"), L.T("វីដេអូ Playlist Profile ឬឯកសារ — Link មួយក្នុងមួយបន្ទាត់", "Videos, playlists, profiles or files — one link per line"), 640, 520) {
        this.probe = probe;
        int w = Width - 48, half = (w - 20) / 2;

        Say("Link", 24, 84, w, true);
        links = Input(24, 112, w, preset, 120);
        links.Box.ScrollBars = ScrollBars.Vertical;

        Say(L.T("Folder រក្សាទុក", "Download folder"), 24, 246, w, true);
        this.folder = FolderRow(274, folder);

        Say(L.T("គុណភាព", "Quality"), 24, 326, half, true);
        quality = Choice(24, 354, half, 3, L.T("ល្អបំផុត", "Best"), "2160p (4K)", "1440p", "1080p", "720p", "480p", "360p",
            L.T("MP3 (សំឡេង)", "MP3 (audio)"));
        playlist = Tick(L.T("Playlist ទាំងមូល", "Whole playlist"), false, 24 + half + 20, 359, half);

        preview = Say("", 24, 404, w, false);
        preview.Wrap = true;
        preview.Height = 48;

        Footer(L.T("ទាញយក", "Download"), 130, delegate { Confirm(false); });
        Footer(L.T("ទុកពេលក្រោយ", "Later"), 130, delegate { Confirm(true); }, false);
        Footer(L.T("បោះបង់", "Cancel"), 110, delegate { DialogResult = DialogResult.Cancel; }, false);
        Ready();

        links.Box.TextChanged += delegate { wait.Stop(); wait.Start(); };
        wait.Tick += delegate { wait.Stop(); Preview(); };
        quality.Changed += Preview;
        playlist.Click += delegate { Preview(); };
        Shown += delegate { links.Box.Focus(); Preview(); };
        FormClosed += delegate { wait.Dispose(); };
    }

    public List<string> Links { get { return Find(links.Text).ToList(); } }
    public string Folder { get { return folder.Text.Trim(); } }
    public string Quality { get { return Qualities[quality.SelectedIndex]; } }
    public bool Playlist { get { return playlist.Checked; } }

    void Confirm(bool later) {
        if (Links.Count == 0) {
            Tell(L.T("រកមិនឃើញ Link ទេ — សូមដាក់ Link ដែលចាប់ផ្តើមដោយ http:// ឬ https://",
                     "No link found — paste a link that starts with http:// or https://"), Theme.Red);
            // Matches no key, so the next edit's Preview clears the message.
            probed = "";
            return;
        }
        Later = later;
        DialogResult = DialogResult.OK;
    }

    void Preview() {
        List<string> found = Links;
        string key = found.Count == 1 ? found[0] + "|" + Quality + "|" + Playlist : null;
        if (key == probed) return;
        probed = key;
        Tell("", Theme.Muted);
        if (key == null) return;
        bool asked = probe(found[0], Quality, Playlist, delegate(MediaInfo info, string error) {
            // An answer for a link, quality or tick that has since changed is dropped.
            if (IsDisposed || probed != key) return;
            if (error != null) { Tell(error, Theme.Red); return; }
            Tell((info.Title ?? "")
                + (info.Count > 0 ? L.T("  ·  " + info.Count + " វីដេអូ", "  ·  " + info.Count + " videos") : "")
                + (info.Heights.Count > 0 ? "  ·  " + string.Join(", ", info.Heights.Select(h => h + "p")) : ""), Theme.Mint);
        });
        if (asked) Tell(L.T("កំពុងពិនិត្យ Link...", "Checking the link..."), Theme.Muted);
    }

    void Tell(string text, System.Drawing.Color color) { preview.Text = text; preview.ForeColor = color; }
}
}
