/*
 * Entry point that runs NativeHost.Run on an STA thread and nothing else.
 */
using System;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace Renravex
{
    static class HostMain
    {
        [STAThread]
        static void Main(string[] args)
        {
            NativeHost.Run();
        }
    }
}
