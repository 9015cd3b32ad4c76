using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace EvraTor.Theme
{
    /// <summary>
    /// The palette the extension last installed, rewritten on every theme change, at
    /// <c>%AppData%\EvraTor\SSMS\theme.ini</c>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// One line per theme resource (key=#RRGGBB or key=#AARRGGBB) plus a dark flag.
    /// </para>
    /// </remarks>
    internal static class ThemeSnapshot
    {
        public const string FileName = "theme.ini";

        public static string DefaultDirectory
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "EvraTor", "SSMS");
            }
        }

        public static string DefaultPath { get { return Path.Combine(DefaultDirectory, FileName); } }

        public static string Format(bool dark, IReadOnlyDictionary<string, string> hex)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("# The SSMS theme as EvraTor last installed it. Rewritten on every theme change.\r\n");
            sb.Append("dark=").Append(dark ? "true" : "false").Append("\r\n");
            foreach (KeyValuePair<string, string> kv in hex)
            {
                sb.Append(kv.Key).Append('=').Append(kv.Value).Append("\r\n");
            }
            return sb.ToString();
        }

        // Forgiving on read: unknown keys pass through (a theme may grow new entries),
        // anything not #RRGGBB or #AARRGGBB is skipped. False when the dark flag is missing — the
        // file is not one of ours then.
        public static bool TryParse(string text, out bool dark, out Dictionary<string, string> hex)
        {
            dark = true;
            hex = new Dictionary<string, string>(StringComparer.Ordinal);
            bool sawDark = false;
            // Splitting on \n alone handles both the \r\n this class writes and bare \n; the Trim
            // below removes the leftover \r.
            string[] lines = (text ?? "").Split('\n');
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                int eq = line.IndexOf('=');
                // Lines with no '=' or with an empty key (eq 0) are skipped, not rejected, keeping
                // the read forgiving.
                if (eq <= 0) continue;
                string key = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1).Trim();
                if (key == "dark")
                {
                    // Any value other than "true" in any case, such as "yes", reads as light; a
                    // missing flag leaves dark true but makes the parse fail.
                    dark = value.Equals("true", StringComparison.OrdinalIgnoreCase);
                    sawDark = true;
                }
                else if (value.StartsWith("#", StringComparison.Ordinal) && (value.Length == 7 || value.Length == 9))
                {
                    // Only the length is checked, so "#GGGGGG" passes; a repeated key keeps its
                    // last value.
                    hex[key] = value;
                }
            }
            return sawDark;
        }

        // Atomic tmp+replace: a reader must never see half a snapshot.
        public static void Write(string path, bool dark, IReadOnlyDictionary<string, string> hex)
        {
            // GetDirectoryName is null for a bare root path, which makes CreateDirectory throw;
            // callers pass a file path inside a folder.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, Format(dark, hex), new UTF8Encoding(false));
            // File.Replace swaps the file atomically on the same volume; it needs the target to
            // exist, hence Move for a first write.
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }

        public static bool TryRead(string path, out bool dark, out Dictionary<string, string> hex)
        {
            dark = true;
            hex = null;
            try
            {
                // Exceptions other than IO and access errors still propagate; a missing file, or
                // one without a dark flag, returns false.
                return File.Exists(path) && TryParse(File.ReadAllText(path), out dark, out hex);
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
    }
}
