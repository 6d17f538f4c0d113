/*
 * Modal Windows Forms dialogs built on the Dark base form, each laid out in its constructor at
 * fixed pixel positions through the base helpers and finished with Ready(). The caller reads the
 * outcome from DialogResult, plus public fields such as When, NewName, InstallerPath,
 * LanguageChanged and TitleChanged. Settings are written back into the passed Settings object only
 * when Save succeeds. The licence, update and login dialogs run slow work on background threads
 * and hand results back to the UI thread through BeginInvoke. Those calls are wrapped so that a
 * form already closed or disposed just drops the result.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Renravex {
/// <summary>
/// Edits a Settings object in place, but only inside the Save handler, so Cancel or an aborted Save
/// leaves it untouched.
/// </summary>
class OptionsDialog : Dark {
    /// <summary>
    /// Set only when Save actually changes the language or the title-bar mode, so the caller knows
    /// to rebuild the UI.
    /// </summary>
    public bool LanguageChanged;
    public bool TitleChanged;

    public OptionsDialog(Settings s)
        : base(L.T("ការកំណត់", "Settings"), L.T("កំណត់របៀបទាញយក និងកន្លែងរក្សាទុក", "How and where files are downloaded"), 580, 590) {

        // Column math: the content is Width less a 24 px margin on each side, split into two
        // columns with a 20 px gap; rightX is where the second column starts.
        int content = Width - 48;
        int half = (content - 20) / 2;
        int rightX = 24 + half + 20;

        Say(L.T("Folder រក្សាទុក", "Download folder"), 24, 84, content, true);
        Field folder = FolderRow(112, s.Folder);

        Say(L.T("ទាញយកព្រមគ្នា", "Simultaneous downloads"), 24, 166, half, true);
        // Out-of-range stored values are clamped to 1..4 before becoming an index, so 0 shows "1
        // file" (index 0) and 7 shows "4 files" (index 3).
        Select parallel = Choice(24, 194, half, Math.Max(1, Math.Min(4, s.Parallel)) - 1,
            L.T("1 ឯកសារ", "1 file"), L.T("2 ឯកសារ", "2 files"),
            L.T("3 ឯកសារ", "3 files"), L.T("4 ឯកសារ", "4 files"));

        Say(L.T("វីដេអូអតិបរមា", "Maximum videos"), rightX, 166, half, true);
        Field limit = Input(rightX, 194, half - 92, s.Limit.ToString(), 38);
        limit.Box.MaxLength = 6;
        // Blocks every typed character except digits and control keys such as Backspace; with
        // MaxLength 6 the text can never exceed 999999, so parsing cannot overflow.
        limit.Box.KeyPress += delegate(object o, KeyPressEventArgs e) {
            e.Handled = !Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar);
        };
        // Reads the limit field as a count, treating empty, unparseable or non-positive text as 0,
        // which means "all".
        Func<int> number = delegate {
            int n;
            return Int32.TryParse(limit.Text, out n) && n > 0 ? n : 0;
        };
        // The minus button stops at 0, so pressing it on "0" or on an empty field leaves "0".
        Button("−", rightX + half - 84, 194, 40, delegate {
            limit.Text = Math.Max(0, number() - 1).ToString();
        });
        // The plus button starts from the parsed value, so an empty field becomes "1".
        Button("+", rightX + half - 40, 194, 40, delegate {
            limit.Text = (number() + 1).ToString();
        });
        Say(L.T("0 = ទាំងអស់ (Playlist / Profile)", "0 = all (playlist / profile)"), rightX, 236, half, false);

        Say("Cookies", 24, 270, half, true);
        // A null cookie setting is treated as "None" from here on.
        string cur = s.Cookies == null ? "" : s.Cookies;

        Say("ភាសា / Language", rightX, 270, half, true);
        Select language = Choice(rightX, 298, half, L.En ? 1 : 0, "ខ្មែរ", "English");

        // Maps the stored cookie setting back to a list index: "" gives 0, the current or old
        // in-app cookie file gives 1, "firefox" gives 2, and any other value is taken as a
        // cookies.txt path and gives 3.
        int mode = cur == "" ? 0 : cur == InstaLogin.CookieFile || cur == InstaLogin.OldCookieFile ? 1
                  : cur == "firefox" ? 2 : 3;
        Select cookie = Choice(24, 298, half, mode,
            L.T("មិនប្រើ (None)", "None"), L.T("Login ក្នុងកម្មវិធី (ណែនាំ)", "In-app login (recommended)"),
            "Firefox", L.T("ឯកសារ cookies.txt", "cookies.txt file"));

        // Login buttons are wider than one column, so the three of them have
        // their own row underneath the options.
        WebSite[] sites = new WebSite[] { WebSite.Instagram, WebSite.Facebook, WebSite.TikTok };
        // Splits the full content width into three buttons with 10 px gaps between them.
        int width = (Width - 48 - 20) / 3;
        for (int n = 0; n < sites.Length; n++) {
            WebSite one = sites[n];
            int x = 24 + n * (width + 10);
            // Declared before the delegate so that show can refer to the button that Button()
            // returns; show is only called after the assignment.
            Btn button = null;
            Action show = delegate {
                // A leading check mark shows that a login is already stored for this site; the
                // label is refreshed after every login attempt.
                button.Text = (InstaLogin.LoggedIn(one) ? "✔ " : "") + "Login " + one.Name;
            };
            button = Button("", x, 340, width, delegate {
                using (LoginDialog login = new LoginDialog(one)) {
                    // Only switch the cookies when the login really worked, so
                    // cancelling does not silently overwrite the user's choice.
                    if (login.ShowDialog(this) == DialogResult.OK) cookie.SelectedIndex = 1;
                }
                show();
            });
            show();
        }

        Check skip = Tick(L.T("រំលងវីដេអូដែលបានទាញយករួច", "Skip videos already downloaded"), s.Skip, 24, 394, Width - 48);

        Check autostart = Tick(L.T("បើកជាមួយ Windows (នៅលើ Tray) ដើម្បីឲ្យ Browser Extension ប្រើបានភ្លាម",
                                   "Start with Windows (in the tray) so the browser extension works right away"),
                               s.StartWithWindows, 24, 428, Width - 48);

        Check native = Tick(L.T("ប្រើ Title bar ធម្មតារបស់ Windows", "Use the normal Windows title bar"), s.NativeTitle, 24, 462, Width - 48);

        Footer(L.T("រក្សាទុក", "Save"), 130, delegate {
            // Choosing the in-app login with no site logged in opens the sign-in first; cancelling
            // it returns early, so nothing is saved and the dialog stays open.
            if (cookie.SelectedIndex == 1 && !InstaLogin.LoggedIn(WebSite.Instagram)
                                          && !InstaLogin.LoggedIn(WebSite.Facebook)
                                          && !InstaLogin.LoggedIn(WebSite.TikTok)) {
                // No login yet — send the user straight to the sign-in window.
                using (LoginDialog login = new LoginDialog(WebSite.Instagram)) {
                    if (login.ShowDialog(this) != DialogResult.OK) return;
                }
            }
            // Choosing cookies.txt always asks for the file again, even if a path was already
            // stored; cancelling the file picker aborts the whole save.
            if (cookie.SelectedIndex == 3) {
                using (OpenFileDialog dialog = new OpenFileDialog { Filter = "cookies.txt|*.txt" }) {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    s.Cookies = dialog.FileName;
                }
            } else {
                // Saving the in-app option always writes the current cookie file name, so a
                // setting that pointed at the old file is moved over.
                s.Cookies = cookie.SelectedIndex == 1 ? InstaLogin.CookieFile
                          : cookie.SelectedIndex == 2 ? "firefox" : "";
            }
            // A blank folder field keeps the previous folder instead of clearing it.
            if (folder.Text.Trim() != "") s.Folder = folder.Text.Trim();
            s.Parallel = parallel.SelectedIndex + 1;
            s.Limit = number();
            s.Skip = skip.Checked;
            s.StartWithWindows = autostart.Checked;

            // Compares against the stored value first, so TitleChanged is only raised by a real
            // change.
            if (native.Checked != s.NativeTitle) {
                s.NativeTitle = native.Checked;
                TitleChanged = true;
            }
            if ((language.SelectedIndex == 1) != L.En) {
                // The language is persisted through L.Save right away rather than through
                // Settings.
                L.Save(language.SelectedIndex == 1);
                LanguageChanged = true;
            }

            DialogResult = DialogResult.OK;
        });
        Footer(L.T("បោះបង់", "Cancel"), 110, delegate { DialogResult = DialogResult.Cancel; }, false);
        Ready();
    }
}

/// <summary>
/// Picks the next wall-clock time at which the waiting list should start, or clears it.
/// </summary>
class ScheduleDialog : Dark {
    /// <summary>
    /// The chosen start time; null together with DialogResult.OK means the schedule was cleared,
    /// while Cancel means leave it as it was.
    /// </summary>
    public DateTime? When;

    public ScheduleDialog(DateTime? current) : base(L.T("កំណត់ម៉ោងទាញយក", "Schedule downloads"),
        L.T("ចាប់ផ្តើមបញ្ជីរង់ចាំដោយស្វ័យប្រវត្តិ", "Start the waiting list automatically"), 480, 300) {

        // With no schedule set, the fields are prefilled one hour ahead; at 23:30 that shows 00
        // and 30.
        DateTime preset = current ?? DateTime.Now.AddHours(1);
        string[] hours = Enumerable.Range(0, 24).Select(i => i.ToString("00")).ToArray();
        string[] minutes = Enumerable.Range(0, 60).Select(i => i.ToString("00")).ToArray();

        Say(L.T("ម៉ោង (0-23)", "Hour (0-23)"), 24, 84, 140, true);
        Say(L.T("នាទី", "Minute"), 180, 84, 140, true);
        // The preset's hour and minute are used as indexes into the two-digit tables, so 7 shows
        // as "07".
        Field hour = Input(24, 112, 140, hours[preset.Hour], 38);
        Field minute = Input(180, 112, 140, minutes[preset.Minute], 38);
        hour.Box.MaxLength = minute.Box.MaxLength = 2;

        Caption warn = Say("", 24, 154, Width - 50, false);
        warn.ForeColor = Theme.Orange;
        Say(L.T("ត្រូវទុកកម្មវិធី និងកុំព្យូទ័រឲ្យបើក", "Keep the app and the computer turned on"),
            24, 182, Width - 50, false);

        Footer(L.T("កំណត់ម៉ោង", "Set time"), 130, delegate {
            int h, m;
            // The fields take any text up to two characters, so "-1", letters or 75 reach this
            // check and only produce the warning.
            if (!Int32.TryParse(hour.Text, out h) || !Int32.TryParse(minute.Text, out m) ||
                h < 0 || h > 23 || m < 0 || m > 59) {
                warn.Text = L.T("សូមវាយម៉ោង 0-23 និងនាទី 0-59", "Enter an hour 0-23 and a minute 0-59");
                return;
            }
            // The time is built on today's date. If it is not later than now it moves to tomorrow:
            // at 14:30, entering 14:10 schedules tomorrow 14:10.
            DateTime at = DateTime.Today.AddHours(h).AddMinutes(m);
            if (at <= DateTime.Now) at = at.AddDays(1);
            When = at;
            DialogResult = DialogResult.OK;
        });
        // Closing with OK and a null time lets the caller tell "clear" apart from "cancel".
        Footer(L.T("លុបម៉ោងចាស់", "Clear schedule"), 130, delegate { When = null; DialogResult = DialogResult.OK; }, false);
        Footer(L.T("បោះបង់", "Cancel"), 100, delegate { DialogResult = DialogResult.Cancel; }, false);
        Ready();
    }
}

/// <summary>Change the display title of a file. The extension is never
/// shown or changed, only the part in front of it.</summary>
class RenameDialog : Dark {
    private readonly Field field;
    public RenameDialog(string name, string extension)
        : base(L.T("ប្តូរឈ្មោះឯកសារ", "Rename file"), L.T("ប្រភេទ ", "The ") + extension + L.T(" នៅដដែល", " extension is kept"), 520, 230) {
        Say(L.T("ឈ្មោះថ្មី", "New name"), 24, 84, 400, true);
        field = Input(24, 112, Width - 48, name, 38);
        Footer(L.T("រក្សាទុក", "Save"), 130, delegate { DialogResult = DialogResult.OK; });
        Footer(L.T("បោះបង់", "Cancel"), 110, delegate { DialogResult = DialogResult.Cancel; }, false);
        Ready();
        AcceptEnter();
    }
    /// <summary>
    /// Returned exactly as typed, untrimmed and possibly empty; the caller has to check it.
    /// </summary>
    public string NewName { get { return field.Text; } }

    private void AcceptEnter() {
        field.Box.KeyDown += delegate(object s, KeyEventArgs e) {
            // Enter confirms the dialog; suppressing the key press stops the box from handling the
            // key itself.
            if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; DialogResult = DialogResult.OK; }
        };
    }
}

/// <summary>Everything that was saved about a finished (or failed) file.</summary>
class PropertiesDialog : Dark {
    /// <summary>
    /// Read-only view of one item; nothing here changes it.
    /// </summary>
    public PropertiesDialog(Item i) : base(L.T("ព័ត៌មានឯកសារ", "File properties"), i.Title, 620, 480) {
        var rows = new List<string[]>{
            new[] { L.T("ស្ថានភាព", "Status"), Table.StatusText(i) },
            new[] { L.T("ទំហំ", "Size"),   Files.Size(i.Size) },
            new[] { L.T("បន្ថែមនៅ", "Added"), i.Added.ToString("yyyy-MM-dd HH:mm") },
        };
        // Status, size and added date are stacked 30 px apart at 84, 114 and 144, just above the
        // link label at 180.
        int y = 84;
        foreach (string[] row in rows) {
            Say(row[0], 24, y, 120, true);
            Say(row[1], 154, y, Width - 178, false).ForeColor = Theme.Ink;
            y += 30;
        }
        Say("Link", 24, 180, 300, true);
        Input(24, 208, Width - 48, i.Url, 38).Box.ReadOnly = true;
        Say(L.T("ទីតាំងរក្សាទុក", "Location"), 24, 254, 300, true);
        // Shows the saved file path when there is one, otherwise the target folder, otherwise an
        // empty box.
        Input(24, 282, Width - 48, i.FilePath ?? i.Folder ?? "", 38).Box.ReadOnly = true;

        // The error section is only added for items that recorded an error message.
        if (!String.IsNullOrEmpty(i.Error)) {
            Say("Error", 24, 328, 300, true).ForeColor = Theme.Red;
            Field error = Input(24, 356, Width - 48, i.Error, 44);
            error.Box.ReadOnly = true;
        }

        Footer(L.T("បិទ", "Close"), 120, delegate { DialogResult = DialogResult.OK; });
        Ready();
    }
}

class LogDialog : Dark {
    public LogDialog(string text) : base(L.T("ព័ត៌មានលម្អិត (Log)", "Log"), L.T("ចម្លងផ្ញើមក ពេលមានបញ្ហា", "Copy and send this when something goes wrong"), 820, 540) {
        Field field = Input(24, 88, Width - 48, "", 360);
        field.Box.ReadOnly = true;
        field.Box.WordWrap = false;
        // In Windows Forms a MaxLength of 0 removes the box's default character limit, which
        // matters for long logs.
        field.Box.MaxLength = 0;
        field.Box.ScrollBars = ScrollBars.Both;
        field.Box.Text = text;

        Footer(L.T("បិទ", "Close"), 120, delegate { DialogResult = DialogResult.OK; });
        Footer(L.T("ចម្លងទាំងអស់", "Copy all"), 140, delegate {
            // Clipboard.SetText throws on an empty string, so copying is skipped when there is no
            // text.
            if (field.Text != "") Clipboard.SetText(field.Text);
        }, false);
        Ready();

        // Moving the caret to the end once the form is shown scrolls the newest log lines into
        // view.
        Shown += delegate { field.Box.SelectionStart = field.Box.TextLength; field.Box.ScrollToCaret(); };
    }
}

/// <summary>
/// Asks for the licence key and checks it with the server, or starts a trial.
/// </summary>
class LicenseDialog : Dark {
    /// <summary>
    /// Set when the language is switched here; the dialog then closes with Retry instead of OK or
    /// Cancel.
    /// </summary>
    public bool LanguageChanged;
    private readonly Field key;
    private readonly Caption info;
    private readonly Btn go;
    private readonly Btn quit;
    private readonly Btn trial;

    public LicenseDialog(string savedKey, string problem)
        : base(L.T("បើកដំណើរការកម្មវិធី", "Activate the app"), L.T("បញ្ចូល License Key ដែលអ្នកទទួលបានពី Renravex", "Enter the license key you received from Renravex"), 600, 480) {

        Text = "ZennoVex — License";
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true;
        ShowIcon = true;
        try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }
        int w = Width - 48;

        Say("License Key", 24, 84, w, true);
        key = Input(24, 112, w, savedKey, 38);
        // Keys are upper-cased as they are typed, so a lower-case paste still matches the printed
        // format.
        key.Box.CharacterCasing = CharacterCasing.Upper;
        key.Box.MaxLength = 40;
        Say(L.T("ទម្រង់៖ FDDM-XXXX-XXXX-XXXX-XXXX", "Format: FDDM-XXXX-XXXX-XXXX-XXXX"), 24, 154, w, false);

        Say(L.T("លេខកុំព្យូទ័រ (Machine ID)", "Computer ID (Machine ID)"), 24, 196, w, true);
        Field machine = Input(24, 224, w - 118, License.MachineId(), 38);
        machine.Box.ReadOnly = true;
        Button(L.T("ចម្លង", "Copy"), 24 + w - 108, 224, 108, delegate {
            // Clipboard access can fail when another program holds it; the copy is then silently
            // skipped.
            try { Clipboard.SetText(License.MachineId()); } catch (Exception) { }
        });

        // Messages carry the reason a check failed, so they get one wrapped
        // caption instead of the fixed-width one-line caption.
        info = Say(problem ?? L.T("មិនទាន់មាន Key? ទិញតាមអនឡាញ (PayPal ឬផ្ទេរប្រាក់ KHQR) ឬសាកល្បងឥតគិតថ្លៃ 7 ថ្ងៃ។",
                                  "No key yet? Buy one online (PayPal or KHQR bank transfer), or try it free for 7 days."),
                   24, 276, w, false);
        info.Wrap = true;
        info.Height = 64;
        if (problem != null) info.ForeColor = Theme.Orange;

        Button(L.T("ទិញ / បន្ត License", "Buy / renew a license"), 24, 350, 250, delegate {
            License.OpenBuy(savedKey);
            Tell(L.T("បានបើកទំព័រទិញក្នុង Browser។ ក្រោយបង់ប្រាក់ Key នឹងផ្ញើទៅ Email របស់អ្នក — បញ្ចូលវានៅខាងលើ។",
                     "The shop opened in your browser. After paying, the key is emailed to you — enter it above."), Theme.Muted);
        }, true);
        // Trial and activation share the same busy state: TryActivate disables go, and TryTrial
        // returns as long as go is disabled.
        trial = Button(L.T("សាកល្បងឥតគិតថ្លៃ", "Free trial"), 286, 350, 190, TryTrial);

        // The licence window owns the language; the Settings entry stays for
        // people who open it on an activated machine.
        Select language = Choice(24, 426, 130, L.En ? 1 : 0, "ខ្មែរ", "English");
        language.Changed += delegate {
            // Selecting the language that is already active does nothing, so the dialog only
            // closes on a real change.
            if ((language.SelectedIndex == 1) == L.En) return;
            L.En = language.SelectedIndex == 1;
            L.Save(L.En);
            LanguageChanged = true;
            // Retry closes the dialog without activating; LanguageChanged tells the caller why.
            DialogResult = DialogResult.Retry;
        };

        go = Footer(L.T("បើកដំណើរការ", "Activate"), 150, TryActivate);
        quit = Footer(L.T("ចាកចេញ", "Exit"), 110, delegate { DialogResult = DialogResult.Cancel; }, false);

        // Enter in the key box runs the same path as the Activate button.
        key.Box.KeyDown += delegate(object s, KeyEventArgs e) {
            if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; TryActivate(); }
        };
        Ready();
        Shown += delegate { key.Box.Focus(); };
    }

    private void TryTrial() {
        // Refuses to start while another server request is running.
        if (!go.Enabled) return;
        go.Enabled = quit.Enabled = trial.Enabled = false;
        Tell(L.T("កំពុងស្នើការសាកល្បងពី renravex.example ...", "Asking renravex.example for a trial ..."), Theme.Muted);
        Cursor = Cursors.WaitCursor;
        // The server call runs on a background thread so the window keeps painting; IsBackground
        // lets the process exit without waiting for it.
        new Thread(delegate() {
            LicenseAnswer answer = License.Call("trial", "");
            // BeginInvoke throws once the window's handle is gone, so a reply that arrives after
            // the dialog closed is dropped.
            try {
                BeginInvoke(new Action(delegate() {
                    Cursor = Cursors.Default;
                    go.Enabled = quit.Enabled = trial.Enabled = true;
                    if (answer.Ok) { DialogResult = DialogResult.OK; return; }
                    // For the trial, the server's detail text is dropped when the answer is a
                    // refusal, leaving only the explained code.
                    Tell(License.Explain(answer.Code) + (answer.Detail == "" || answer.Refused ? "" : "\n" + answer.Detail), Theme.Red);
                }));
            } catch (Exception) { }
        }) { IsBackground = true }.Start();
    }

    private void TryActivate() {
        // Ignores a second Enter or click while a check is already running.
        if (!go.Enabled) return;
        // An empty result from NormalizeKey means the text does not fit the key format, so nothing
        // is sent to the server.
        string code = License.NormalizeKey(key.Text);
        if (code == "") {
            Tell(L.T("Key ត្រូវមានទម្រង់ FDDM-XXXX-XXXX-XXXX-XXXX", "The key must look like FDDM-XXXX-XXXX-XXXX-XXXX"), Theme.Red);
            return;
        }
        // Shows the normalized form, so the user sees exactly which key is being checked.
        key.Text = code;

        // Only go and quit are disabled; the trial button stays enabled but does nothing, because
        // TryTrial checks go.
        go.Enabled = quit.Enabled = false;
        Tell(L.T("កំពុងពិនិត្យជាមួយ renravex.example ...", "Checking with renravex.example ..."), Theme.Muted);
        Cursor = Cursors.WaitCursor;
        new Thread(delegate() {
            LicenseAnswer answer = License.Call("activate", code);
            try {
                BeginInvoke(new Action(delegate() {
                    Cursor = Cursors.Default;
                    go.Enabled = quit.Enabled = true;
                    if (answer.Ok) { DialogResult = DialogResult.OK; return; }
                    // On failure the explained code is shown, followed by the server's detail on a
                    // second line when it sent one.
                    Tell(License.Explain(answer.Code) + (answer.Detail == "" ? "" : "\n" + answer.Detail), Theme.Red);
                }));
            } catch (Exception) { }
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Every status message goes through the same wrapped caption, recoloured to show progress,
    /// hint or failure.
    /// </summary>
    private void Tell(string text, Color color) { info.Text = text; info.ForeColor = color; }
}

/// <summary>
/// Shown after a newer version is found; downloads the installer.
/// </summary>
class UpdateDialog : Dark {
    /// <summary>
    /// Path of the downloaded installer; it is only set when the dialog closes with OK.
    /// </summary>
    public string InstallerPath;
    private readonly Caption status;
    private readonly Btn go;
    private readonly Btn later;
    private readonly UpdateInfo update;

    public UpdateDialog(UpdateInfo update)
        : base(L.T("មាន Update ថ្មី", "An update is available"), "ZennoVex " + update.Version, 560, 420) {
        this.update = update;
        Say(L.T("ជំនាន់ថ្មី ", "New version ") + update.Version + L.T(" (ជំនាន់បច្ចុប្បន្ន ", " (you have ") + AppVersion.Text + ")", 24, 84, Width - 48, true);
        Input(24, 116, Width - 48, update.Notes, 180).Box.ReadOnly = true;
        status = Say(update.Required ? L.T("Update នេះចាំបាច់ ដើម្បីបន្តប្រើកម្មវិធី", "This update is required to keep using the app") : "", 24, 310, Width - 48, false);
        status.ForeColor = Theme.Orange;
        go = Footer(L.T("Update ឥឡូវ", "Update now"), 150, Start);
        later = Footer(L.T("ពេលក្រោយ", "Later"), 120, delegate { DialogResult = DialogResult.Cancel; }, false);
        Ready();
    }

    /// <summary>
    /// Starts the installer download once; both buttons stay disabled until it either succeeds or
    /// fails.
    /// </summary>
    private void Start() {
        if (!go.Enabled) return;
        go.Enabled = later.Enabled = false;
        status.ForeColor = Theme.Ink;
        status.Text = L.T("កំពុងទាញយក... 0%", "Downloading... 0%");
        new Thread(delegate() {
            string path = null;
            string error = null;
            // Updater.Download runs on the worker thread and reports each percentage, and every
            // update is posted back to the UI thread.
            try { path = Updater.Download(update, delegate(int pct) {
                Post(delegate { status.Text = L.T("កំពុងទាញយក... ", "Downloading... ") + pct + "%"; });
            }); }
            catch (Exception e) { error = e.Message; }
            // On failure the buttons are enabled again so the user can retry or choose later; the
            // exception's message is shown after the prefix.
            Post(delegate {
                if (path != null) { InstallerPath = path; DialogResult = DialogResult.OK; }
                else {
                    status.ForeColor = Theme.Red;
                    status.Text = L.T("Update មិនបាន៖ ", "Update failed: ") + error;
                    go.Enabled = later.Enabled = true;
                }
            });
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Only posts while the window has a live handle; the catch covers a close that races with the
    /// check.
    /// </summary>
    private void Post(Action a) {
        try { if (IsHandleCreated && !IsDisposed) BeginInvoke(a); } catch (Exception) { }
    }
}

/// <summary>Sign in to a site so that login-only content can be downloaded.</summary>
class LoginDialog : Dark {
    private readonly Caption status;
    private readonly Btn mine;
    private readonly Btn window;
    private readonly System.Windows.Forms.Timer watch;
    /// <summary>
    /// Polled by the InstaLogin.Run worker thread to end early; volatile because the UI thread sets
    /// it.
    /// </summary>
    private volatile bool stop;
    /// <summary>
    /// True while InstaLogin.Run is in progress; it blocks a second start and holds back the hint.
    /// </summary>
    private bool running;
    /// <summary>
    /// Makes sure the "no login yet" hint is shown at most once.
    /// </summary>
    private bool hinted;
    private DateTime waitingSince;

    /// <summary>Says what is wrong with the browser extension, or null when
    /// a recent enough version has connected.</summary>
    private static string ExtensionProblem() {
        // KnownBrowser reports what the extension last sent; element 1 is its version text, empty
        // when nothing has connected.
        string[] known = InstaLogin.KnownBrowser();
        Version version;
        Version needed = new Version(2, 7, 1);
        // Anything that does not parse as a version counts as not connected.
        if (known[1] == "" || !Version.TryParse(known[1], out version))
            return L.T("Extension មិនទាន់ភ្ជាប់ ឬជាជំនាន់ចាស់។ ក្នុង Chrome/Edge បើក chrome://extensions (ឬ edge://extensions) → ZennoVex → ចុច ↻ Reload ហើយចុចប៊ូតុងនេះម្តងទៀត។",
                       "The extension has not connected yet, or it is an old version. In Chrome/Edge open chrome://extensions (or edge://extensions) → ZennoVex → click ↻ Reload, then click this button again.");
        // Versions compare field by field as numbers, so "2.7.0" is too old while "2.10.0" passes
        // 2.7.1.
        if (version < needed)
            return L.T("Extension ជាជំនាន់ចាស់ (" + known[1] + ")។ បើក chrome://extensions (ឬ edge://extensions) → ZennoVex → ចុច ↻ Reload។",
                       "The extension is an old version (" + known[1] + "). Open chrome://extensions (or edge://extensions) → ZennoVex → click ↻ Reload.");
        return null;
    }

    /// <summary>
    /// Runs the in-app login window on a worker thread; null from Run means success, any other
    /// value is the error text.
    /// </summary>
    private void StartWindow(WebSite site) {
        if (running) return;
        running = true;
        stop = false;
        window.Enabled = false;
        status.ForeColor = Theme.Mint;
        status.Text = L.T("កំពុងបើក...", "Opening...");
        new Thread(delegate() {
            string error = InstaLogin.Run(site, delegate(string text) {
                Post(delegate { status.Text = text; });
            }, delegate { return stop; });
            Post(delegate {
                running = false;
                window.Enabled = true;
                // A success closes the dialog. When stop was already set the user cancelled or
                // closed it, so no error is shown. Otherwise the error is shown in red.
                if (error == null) DialogResult = DialogResult.OK;
                else if (stop) return;                   // closed on purpose
                else { status.ForeColor = Theme.Red; status.Text = error; }
            });
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Same guarded marshal to the UI thread as in the other dialogs, since worker threads may
    /// finish after the form has closed.
    /// </summary>
    private void Post(Action a) {
        try { if (IsHandleCreated && !IsDisposed) BeginInvoke(a); } catch (Exception) { }
    }

    /// <summary>
    /// Opens the site in the default browser and waits until it has sent a
    /// login.
    /// </summary>
    public LoginDialog(WebSite site)
        : base(site.Name + " Login", site == WebSite.Instagram
                   ? L.T("ចូលម្តង ទាញយកវីដេអូផ្ទាល់ខ្លួន ឬ Story បាន", "Log in once to download private videos and Stories")
                   : site == WebSite.Facebook
                   ? L.T("ចូលម្តង ទាញយកវីដេអូដែលត្រូវ Login បាន", "Log in once to download videos that need a login")
                   : L.T("ចូលម្តង ទាញយកវីដេអូ TikTok បានដោយរលូន", "Log in once so TikTok videos download more reliably"), 640, 480) {

        Text = "ZennoVex – " + site.Name + " Login";
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true;
        ShowIcon = true;
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }
        int w = Width - 48;

        Say(site.Name, 24, 84, w, true);
        Say(L.T("បន្ទាប់ពី Login ចប់ បង្អួចនេះនឹងបិទដោយស្វ័យប្រវត្តិ", "This window will close by itself when you are logged in"), 24, 140, w, false);

        status = Say("", 24, 216, w, false);
        status.ForeColor = Theme.Mint;

        window = Button(L.T("Login ក្នុងផ្ទាំងកម្មវិធី", "Log in in an app window"), 24, 252, w, delegate { StartWindow(site); });

        // The cookie file's write time as the dialog opens; DateTime.MinValue when it does not
        // exist yet, so any file written later counts as new.
        DateTime before = File.Exists(InstaLogin.CookieFile) ? File.GetLastWriteTimeUtc(InstaLogin.CookieFile) : DateTime.MinValue;

        // A UI timer, so its Tick runs on the UI thread and can update the controls directly; it
        // checks once per second.
        watch = new System.Windows.Forms.Timer { Interval = 1000 };
        watch.Tick += delegate {
            try {
                // After 25 seconds without a login, and only while no login window is running, the
                // extension diagnosis or a how-to replaces the status once.
                if (!hinted && (DateTime.Now - waitingSince).TotalSeconds > 25 && !running) {
                    hinted = true;
                    status.ForeColor = Theme.Orange;
                    status.Text = ExtensionProblem() ?? L.T("មិនទាន់ទទួលបាន Login។ សូមប្រាកដថាបាន Login " + site.Name + " ក្នុង Browser នោះ រួចចុចរូប Renravex លើ Browser → «ផ្ញើ Login ទៅកម្មវិធីឥឡូវ»។",
                                    "No login yet. Make sure you are logged in to " + site.Name + " in that browser, then click the Renravex icon in the browser → \"Send logins to the app now\".");
                }
                // Closes as soon as the cookie file has been rewritten and holds
                // a login for this site.
                if (File.Exists(InstaLogin.CookieFile) && File.GetLastWriteTimeUtc(InstaLogin.CookieFile) != before
                    && InstaLogin.LoggedIn(site)) {
                    // Setting stop as well also ends an InstaLogin.Run started from the button.
                    watch.Stop();
                    stop = true;
                    DialogResult = DialogResult.OK;
                }
            } catch (Exception) { }
        };
        // Any way of closing stops the polling and tells a running login thread to stop.
        FormClosing += delegate { stop = true; watch.Stop(); };

        Footer(L.T("បោះបង់", "Cancel"), 130, delegate { stop = true; DialogResult = DialogResult.Cancel; }, false);
        Ready();

        status.ForeColor = Theme.Mint;
        status.Text = L.T("កំពុងបើក " + site.Name + "...", "Opening " + site.Name + "...");
        // Starts the 25-second hint clock just before the browser is opened and the timer begins.
        waitingSince = DateTime.Now;
        hinted = false;
        // Opening the browser can be slow, so it runs off the UI thread and only reports whether
        // it worked.
        new Thread(delegate() {
            bool opened = InstaLogin.OpenInBrowser(site);
            Post(delegate {
                // If the browser cannot be opened, the user is told to open the site's domain
                // themselves; the timer keeps watching the cookie file either way.
                if (!opened) {
                    status.ForeColor = Theme.Red;
                    status.Text = L.T("បើក Browser មិនបាន — សូមបើក " + site.Domain + " ដោយខ្លួនឯងក្នុង Chrome/Edge (Login នឹងមកដោយស្វ័យប្រវត្តិ)។",
                                      "Could not open the browser — open " + site.Domain + " yourself in Chrome/Edge (the login comes over by itself).");
                    return;
                }
                // Once the browser is open, an outdated or missing extension is reported in orange
                // instead of the normal waiting message.
                string problem = ExtensionProblem();
                status.ForeColor = problem == null ? Theme.Mint : Theme.Orange;
                status.Text = problem ?? L.T("កំពុងរង់ចាំ Login ពី Browser... បើមិនទាន់ Login ទេ សូម Login " + site.Name + " នៅក្នុង Browser នោះ។",
                                             "Waiting for the login from your browser... If you are not logged in there yet, log in to " + site.Name + " in that browser.");
            });
        }) { IsBackground = true }.Start();
        // Polling starts only after the handlers are attached and the form is ready.
        watch.Start();
    }
}
}
