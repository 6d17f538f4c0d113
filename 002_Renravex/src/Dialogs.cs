/*
 * Holds a license dialog that can start a purchase or release a key, plus the version string and
 * the download category and state enums. Releasing a key first asks for confirmation, then calls
 * deactivate; on success or refusal it forgets the key locally, sets Removed and closes with OK.
 * Any other failure shows an explanation and leaves the dialog open.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace Renravex {
 // --- LicenseInfoDialog ------------------------------------------------------
    internal class LicenseInfoDialog : Dark
    {
        /// <summary>
        /// Set only by a completed release, so a caller can tell it apart from a plain OK close.
        /// </summary>
        public bool Removed;

        void CloseOk()
        {
            DialogResult = DialogResult.OK;
        }

        void Buy(LicenseInfo info)
        {
            // A trial license passes null, so no key is carried into the purchase.
            License.OpenBuy(License.IsTrial(info) ? null : info.Key);
        }

        void RemoveLicense(LicenseInfo info)
        {
            if (Msg.Ask(this, L.T("ដក License ចេញ?", "Remove the license?"),
                    L.T("កម្មវិធីនឹងបិទ ហើយអ្នកអាចបញ្ចូល Key នេះលើកុំព្យូទ័រផ្សេងបាន។", "The app will close and you can use this key on another computer."),
                    new[] { L.T("បោះបង់", "Cancel"), L.T("ដកចេញ", "Remove") }) != 1)
                return;
            Cursor = Cursors.WaitCursor;
            LicenseAnswer answer = License.Call("deactivate", info.Key);
            Cursor = Cursors.Default;
            if (!answer.Ok && !answer.Refused)
            {
                Msg.Ask(this, "License", License.Explain(answer.Code), new[] { L.T("យល់ព្រម", "OK") });
                return;
            }
            License.Forget(info.Key);
            Removed = true;
            DialogResult = DialogResult.OK;
        }
    }
}
namespace Renravex {
    // --- version ------------------------------------------------------------
    static class AppVersion
    {
        public const string Text = "2.8.0";
    }
}
namespace Renravex {
    // --- classification -----------------------------------------------------
    public enum Category { Video, Music, Image, Document, Program, Archive, Other }
    // --- state-model --------------------------------------------------------
    public enum State { Queued, Active, Paused, Done, Failed }
}
