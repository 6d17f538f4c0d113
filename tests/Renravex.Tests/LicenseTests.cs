// The licence gate of MainForm.Main and its dialog, and the licence info dialog,
// against a licence server that holds no keys.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Renravex.Tests
{
    /// <summary>
    /// Each test starts with Web.Init and checks the requests that reached the test server through
    /// Web.Asked.
    /// </summary>
    public class LicenseTests
    {
        /// <summary>
        /// The form a key takes once normalised: FDDM and four groups of four, in upper case and
        /// joined by dashes.
        /// </summary>
        const string Key = "FDDM-AB12-CD34-EF56-GH78";

        public LicenseTests() { Web.Init(); }

        /// <summary>
        /// Reads the text in the dialog's private info caption, where results and refusals appear.
        /// </summary>
        static string Said(LicenseDialog d) { return Kit.Get<Caption>(d, "info").Text; }

        [Fact]
        public void ActivateSendsTheNormalisedKeyAndExplainsTheRefusal()
        {
            int asked = Web.Asked.Count;
            Web.Show(new LicenseDialog("", null), d =>
            {
                Field key = Kit.Get<Field>(d, "key");
                // Too short for the key pattern, so it is refused before any request is sent, and
                // the count of requests does not move.
                key.Text = "FDDM-12AB";
                Kit.Click(Kit.Button(d, "Activate"));
                Assert.Equal("The key must look like FDDM-XXXX-XXXX-XXXX-XXXX", Said(d));
                Assert.Equal(asked, Web.Asked.Count);

                // Lower case, spaces and a slash between the groups are normalised to Key, which
                // the field then shows.
                key.Text = "fddm ab12-cd34 ef56/gh78";
                Kit.Click(Kit.Button(d, "Activate"));
                // Waiting for go to be enabled again waits for the server's answer.
                Assert.True(Kit.Wait(() => Kit.Get<Btn>(d, "go").Enabled));
                Assert.Equal(Key, key.Text);
                // A refusal shows its explanation, then a line with the answering host and the
                // server's code.
                Assert.Equal(License.Explain("not_found") + "\n127.0.0.1: not_found", Said(d));

                // The first server cannot be reached: the next one answers.
                using (Web.Url(Web.Down + "," + Web.Api))
                {
                    Kit.Click(Kit.Button(d, "Activate"));
                    Assert.True(Kit.Wait(() => Kit.Get<Btn>(d, "go").Enabled));
                }
                Assert.Equal(License.Explain("not_found") + "\n127.0.0.1: not_found", Said(d));
                Assert.Equal(DialogResult.None, d.DialogResult);
            });
            // Two requests reached the server: the malformed key sent none, and the unreachable
            // first address adds none to Web.Asked.
            Assert.Equal(asked + 2, Web.Asked.Count);
            // The request body begins with the action, the normalised key and this machine's id;
            // more fields follow the last &.
            Assert.StartsWith("action=activate&key=" + Key + "&machine=" + License.MachineId() + "&", Web.Asked.Last());
            Assert.Null(License.Current);
        }

        [Fact]
        public void FreeTrialRefusedOrFailingIsExplained()
        {
            Web.Show(new LicenseDialog("", null), d =>
            {
                Kit.Click(Kit.Button(d, "Free trial"));
                Assert.True(Kit.Wait(() => Kit.Get<Btn>(d, "trial").Enabled));
                Assert.Equal(License.Explain("trial_off"), Said(d));
                // A trial request sends an empty key.
                Assert.StartsWith("action=trial&key=&", Web.Asked.Last());

                // Not a refusal: the server's detail follows the explanation.
                Web.Page("api.php", 500, "down for maintenance");
                // api.php answers 500 only inside the try; Drop in the finally restores the normal
                // answer for later tests.
                try
                {
                    Kit.Click(Kit.Button(d, "Free trial"));
                    Assert.True(Kit.Wait(() => Kit.Get<Btn>(d, "trial").Enabled));
                }
                finally { Web.Drop("api.php"); }
                // A failure that is not a refusal is explained as server_error, with the HTTP
                // status as the host's detail; the body text is not shown.
                Assert.Equal(License.Explain("server_error") + "\n127.0.0.1: HTTP 500", Said(d));
                Assert.Equal(DialogResult.None, d.DialogResult);
            });
        }

        [Fact]
        public void BuyOpensTheShopPageAndCopyTakesTheMachineId()
        {
            Web.Show(new LicenseDialog(Key, "The license has expired"), d =>
            {
                // A known value goes on the clipboard first, so the next check proves that Copy
                // wrote the machine id.
                Clipboard.SetText("-");
                Kit.Click(Kit.Button(d, "Copy"));
                Assert.Equal(License.MachineId(), Clipboard.GetText());
                // No browser here: the shop page's address is put on the clipboard instead.
                Kit.Click(Kit.Button(d, "Buy / renew a license"));
                // The address carries the machine id, the English language and, as renew, the key
                // the dialog was opened with.
                Assert.Equal(Web.Base + "buy?machine=" + License.MachineId() + "&lang=en&renew=" + Key, Clipboard.GetText());
            });
        }

        [Fact]
        public void MainReopensTheGateInTheOtherLanguageAndExitEndsIt()
        {
            L.Save(true);
            // The saved language and Chrome.Custom are process-wide; the finally puts both back so
            // later tests keep them.
            bool custom = Chrome.Custom;
            int windows = Application.OpenForms.OfType<MainForm>().Count();
            var titles = new List<string>();
            // The handler for the reopened dialog is registered before the language select
            // changes, so it is already polling when Main shows the second gate.
            Kit.OnDialog<LicenseDialog>(d =>
            {
                titles.Add(Kit.Get<string>(d, "heading"));
                Kit.OnDialog<LicenseDialog>(k => { titles.Add(Kit.Get<string>(k, "heading")); Kit.Click(Kit.Button(k, "ចាកចេញ")); });
                Kit.All(d).OfType<Select>().Single().SelectedIndex = 0;
            });
            // Main is static and takes the command-line arguments. It returns only after the
            // second gate's exit button is clicked.
            try { Kit.Call(typeof(MainForm), "Main", (object)new string[0]); }
            finally { L.En = true; L.Save(true); Chrome.Custom = custom; }
            Assert.Equal(new[] { "Activate the app", "បើកដំណើរការកម្មវិធី" }, titles);
            // Leaving through the gate opens no new main window.
            Assert.Equal(windows, Application.OpenForms.OfType<MainForm>().Count());
        }

        [Fact]
        public void RemoveAsksDeactivatesAndForgetsTheKey()
        {
            LicenseInfo info = new LicenseInfo { Key = Key, Machine = License.MachineId(), Customer = "Sok Dara",
                Expires = DateTime.Today.AddDays(5).ToString("yyyy-MM-dd"), Checked = DateTime.UtcNow };
            var seen = new List<List<string>>();
            // The saved licence as an activation leaves it (its signature does not matter here).
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZennoVex", "license.dat");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // A saved, active licence and a second line. Remove must leave this file unchanged
            // while the server is down.
            string saved = "FDDM1|" + Key + "|" + info.Machine + "|" + info.Expires + "|U29r|1|n\r\nc2ln\r\n";
            File.WriteAllText(file, saved);
            LicenseInfoDialog d = new LicenseInfoDialog(info);
            Assert.Equal(DialogResult.OK, Web.Show(d, x =>
            {
                List<string> texts = Web.Texts(x);
                Assert.Contains(Key, texts);
                Assert.Contains("Sok Dara", texts);
                Assert.Contains(info.Expires + "  (5 days left)", texts);
                Assert.Contains(info.Machine, texts);

                int asked = Web.Asked.Count;
                // Cancelling the question sends nothing: one box is seen and no request is made.
                using (Web.Answering<Msg>(seen, "Cancel")) Kit.Click(Kit.Button(x, "Remove license"));
                Assert.Single(seen);
                Assert.Equal(asked, Web.Asked.Count);

                // The server cannot be reached: the reason is shown and the key kept.
                using (Web.Url(Web.Down))
                using (Web.Answering<Msg>(seen, "Remove", "OK")) Kit.Click(Kit.Button(x, "Remove license"));
                // The last box's first text is the offline explanation; Removed stays false and
                // the file is left as it was.
                Assert.Equal(License.Explain("offline"), seen.Last()[0]);
                Assert.False(x.Removed);
                Assert.Equal(saved, File.ReadAllText(file));

                using (Web.Answering<Msg>(seen, "Remove")) Kit.Click(Kit.Button(x, "Remove license"));
            }));
            Assert.True(d.Removed);
            Assert.StartsWith("action=deactivate&key=" + Key + "&", Web.Asked.Last());
            // The file keeps only the key behind an FDDM0 marker, so SavedKey still returns it
            // while no licence is current.
            Assert.StartsWith("FDDM0|" + Key + "\r\n", File.ReadAllText(file));
            Assert.Equal(Key, License.SavedKey());
            Assert.Null(License.Current);
        }
    }
}
