/*
 * Holds the data of a licence check: LicenseInfo records the key, machine, expiry, customer,
 * signed payload and when the check ran, and LicenseAnswer carries the outcome with its code and
 * detail.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace Renravex
{
    internal class LicenseInfo
    {
        public string Key;
        public string Machine;
        public string Expires;
        public string Customer;
        public string Payload;
        public string Sig;
        public DateTime Checked;
    }

    internal class LicenseAnswer
    {
        public bool Ok;
        public bool Offline;
        public string Code;          // not_found / revoked / expired / other_machine / ...
        public string Detail = "";
        public LicenseInfo Info;
        public bool Refused         // the server said no — as opposed to being unreachable
        {
            // Only these seven codes count, and only when Ok is false; any other code gives false,
            // like an unreachable server.
            get { return !Ok && (Code == "not_found" || Code == "revoked" ||
                                 Code == "expired" || Code == "other_machine" ||
                                 Code == "not_activated" || Code == "trial_used" ||
                                 Code == "trial_off"); }
        }
    }
}
