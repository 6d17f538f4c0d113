/*
 * The language switch: every text on screen comes in Khmer and English, and T picks the one in use.
 * The choice is kept in its own small file beside downloads.json, read once at start by Load and
 * written at once by Save; Save leaves En as it is, so a running app keeps its language until it
 * restarts.
 */
using System;
using System.IO;

namespace Renravex
{
    static class L
    {
        /// <summary>
        /// True for English, false for Khmer, which is also the language when nothing is saved.
        /// </summary>
        public static bool En;

        static string FileName { get { return Path.Combine(Store.Dir, "language.txt"); } }

        public static string T(string khmer, string english)
        {
            return En ? english : khmer;
        }

        public static void Load()
        {
            try { En = File.Exists(FileName) && File.ReadAllText(FileName).Trim() == "en"; }
            catch (Exception) { En = false; }
        }

        public static void Save(bool en)
        {
            try
            {
                Directory.CreateDirectory(Store.Dir);
                File.WriteAllText(FileName, en ? "en" : "km");
            }
            catch (Exception) { }
        }
    }
}
