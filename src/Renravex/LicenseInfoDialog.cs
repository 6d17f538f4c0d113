/*
 * Declares the download model enums, the version string and a license dialog whose handlers close
 * it with OK; removal asks first, calls deactivate while showing a wait cursor, then forgets the
 * key and sets Removed.
 */
using System.Drawing;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Renravex
{
    // ------------------------------ MODELS ------------------------------
    public enum State { Queued, Active, Paused, Done, Failed }
    public enum Category { Video, Music, Image, Document, Program, Archive, Other, All }

    // ------------------------------ DIALOGS ------------------------------
    internal class LicenseInfoDialog : Dark {
        /// <summary>
        /// Set only after a completed removal, so the caller can tell that OK apart from a plain
        /// confirm.
        /// </summary>
        public bool Removed;

        public LicenseInfoDialog(LicenseInfo info)
            : base("License", L.T("License របស់កុំព្យូទ័រនេះ", "The license of this computer"), 560, 400) {
            int w = Width - 48;
            int left = License.DaysLeft(info);
            string[][] rows = {
                new[] { "License Key", License.IsTrial(info) ? L.T("សាកល្បងឥតគិតថ្លៃ", "Free trial") : info.Key },
                new[] { L.T("ឈ្មោះ", "Customer"), info.Customer },
                new[] { L.T("ផុតកំណត់", "Expires"), info.Expires + (left < 0 ? "" : L.T("  (នៅសល់ " + left + " ថ្ងៃ)", "  (" + left + " days left)")) },
                new[] { L.T("លេខកុំព្យូទ័រ", "Computer ID"), info.Machine },
            };
            int y = 84;
            foreach (string[] row in rows) {
                Say(row[0], 24, y, 150, true);
                Say(row[1], 184, y, w - 160, false).ForeColor = Theme.Ink;
                y += 34;
            }
            Button(L.T("ទិញ / បន្ត License", "Buy / renew a license"), 24, 236, 250, delegate { Buy(info); }, true);
            Footer(L.T("យល់ព្រម", "OK"), 120, Confirm);
            Footer(L.T("ដក License ចេញ", "Remove license"), 170, delegate { RemoveLicense(info); }, false);
            Ready();
        }

        void Confirm() {
            DialogResult = DialogResult.OK;
        }

        void Buy(LicenseInfo l) {
            // A trial license passes null, so the purchase page opens without its key.
            License.OpenBuy(License.IsTrial(l) ? null : l.Key);
        }

        void RemoveLicense(LicenseInfo l) {
            int choice = Msg.Ask(this,
                L.T("ដក License ចេញ?", "Remove the license?"),
                L.T("កម្មវិធីនឹងបិទ ហើយអ្នកអាចបញ្ចូល Key នេះលើកុំព្យូទ័រផ្សេងបាន។", "The app will close and you can use this key on another computer."),
                new string[] { L.T("បោះបង់", "Cancel"), L.T("ដកចេញ", "Remove") });
            // Only the second button, Remove, continues; any other choice leaves the license
            // untouched.
            if (choice != 1) return;

            Cursor = Cursors.WaitCursor;
            LicenseAnswer a = License.Call("deactivate", l.Key);
            Cursor = Cursors.Default;

            // A refused answer still goes on to forget the key locally; any other failure shows
            // the explained code and keeps the license.
            if (!a.Ok && !a.Refused) {
                Msg.Ask(this, "License", License.Explain(a.Code), new string[] { L.T("យល់ព្រម", "OK") });
                return;
            }

            License.Forget(l.Key);
            Removed = true;
            DialogResult = DialogResult.OK;
        }
    }

    // ------------------------------ APP ------------------------------
    internal static class AppVersion { public const string Text = "2.8.0"; }
}
