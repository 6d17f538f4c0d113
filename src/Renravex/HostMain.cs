/*
 * Entry point that runs NativeHost.Run on an STA thread and nothing else.
 */
using System;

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
