/*
 * Loads the embedded Khmer font once and makes it usable by both text systems: each resource is
 * added to a private GDI+ collection for Font objects and also registered with GDI for
 * TextRenderer. Family caches the result, and Fallback names an installed font for when loading
 * fails.
 */
namespace Renravex
{
    using System;
    using System.IO;
    using System.Drawing;
    using System.Runtime.InteropServices;
    using System.Reflection;

    static class Fonts
    {
        // The font used for Khmer: Kantumruy Pro, embedded in the executable.
        public const string Name = "Kantumruy Pro";

        /// <summary>
        /// Kept in a static field so that the collection and the families it owns stay alive for
        /// the whole run.
        /// </summary>
        static System.Drawing.Text.PrivateFontCollection collection;
        static FontFamily family;
        /// <summary>
        /// Set before loading starts, so a failed load is never retried and later calls return null
        /// at once.
        /// </summary>
        static bool loaded;

        public static string Fallback
        {
            get
            {
                // Preference order: the first name installed on the system wins, and Segoe UI is
                // returned when none is installed.
                string[] want = { Name, "Khmer UI", "Leelawadee UI" };
                foreach (string w in want)
                {
                    foreach (FontFamily f in FontFamily.Families)
                    {
                        if (f.Name == w) { return w; }
                    }
                }
                return "Segoe UI";
            }
        }

        public static FontFamily Family
        {
            get
            {
                if (loaded) { return family; }
                loaded = true;
                try
                {
                    collection = new System.Drawing.Text.PrivateFontCollection();
                    Assembly asm = Assembly.GetExecutingAssembly();
                    string[] files = { "KantumruyPro-Regular.ttf", "KantumruyPro-Bold.ttf" };
                    foreach (string resName in files)
                    {
                        using (Stream s = asm.GetManifestResourceStream(resName))
                        {
                            if (s == null) { continue; }
                            // The whole resource is read into memory; resource names that are
                            // missing are skipped.
                            byte[] data = new byte[s.Length];
                            s.Read(data, 0, data.Length);
                            // An unmanaged copy is needed because both registration calls take a
                            // pointer; it is not freed here because the collection keeps using
                            // that memory.
                            IntPtr p = Marshal.AllocCoTaskMem(data.Length);
                            Marshal.Copy(data, 0, p, data.Length);
                            collection.AddMemoryFont(p, data.Length);
                            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                            {
                                uint n = 0;
                                // Registering with GDI as well lets TextRenderer, which does not
                                // see the private collection, draw the font; n receives the number
                                // of fonts added.
                                AddFontMemResourceEx(p, (uint)data.Length, IntPtr.Zero, ref n);
                            }
                        }
                    }
                    foreach (FontFamily f in collection.Families)
                    {
                        // Only the family with the exact expected name is used; the regular and
                        // bold files both provide it.
                        if (f.Name == Name)
                        {
                            family = f;
                        }
                    }
                    // Check the family is really there by taking its line height.
                    if (family != null)
                    {
                        // Creating a bold font throws if the family is unusable, and the catch
                        // then turns the result into null.
                        using (Font t = new Font(family, 10f, FontStyle.Bold))
                        {
                            int height = t.Height;
                        }
                    }
                }
                catch (Exception)
                {
                    family = null;
                }
                return family;
            }
        }

        [DllImport("gdi32.dll")]
        static extern IntPtr AddFontMemResourceEx(IntPtr data, uint size, IntPtr reserved, ref uint count);
    }
}
