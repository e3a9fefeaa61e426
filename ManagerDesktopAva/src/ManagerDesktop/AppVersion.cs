/*
 * Reads the embedded ManagerDesktop.version.txt resource once, on first use of the class, trimming
 * surrounding whitespace.
 */
using System;
using System.IO;
using System.Reflection;

namespace ManagerDesktop
{
    // One source of truth for the displayed version: the embedded version.txt.
    public static class AppVersion
    {
        public static readonly string Current = Load();

        static string Load()
        {
            const string resourceName = "ManagerDesktop.version.txt";

            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
            if (stream == null)
            {
                // Fallback used when the assembly holds no such resource.
                return "1.0.0";
            }

            using var reader = new StreamReader(stream);
            return reader.ReadToEnd().Trim();
        }
    }
}
