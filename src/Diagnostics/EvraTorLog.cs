using System;
using System.Globalization;
using System.IO;

namespace EvraTor.Diagnostics
{
    /// <summary>
    /// A plain text log beside the user's local data, because most failures are caught and shown
    /// only as a status-bar line. Never throws: it is called from catch blocks.
    /// </summary>
    internal static class EvraTorLog
    {
        private static readonly object Gate = new object();

        internal static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EvraTor", "EvraTor.log");

        public static void Info(string area, string message) => Write(DiagnosticLevel.Info, area, message, null);

        public static void Warning(string area, string message, Exception ex) => Write(DiagnosticLevel.Warning, area, message, ex);

        public static void Error(string area, string message, Exception ex) => Write(DiagnosticLevel.Error, area, message, ex);

        private static void Write(DiagnosticLevel level, string area, string message, Exception ex)
        {
            try
            {
                var line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} {1,-7} [{2}] {3}{4}{5}",
                    DateTime.Now, level, area, message, ex == null ? "" : ": ", ex?.ToString() ?? "");
                lock (Gate)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    File.AppendAllText(FilePath, line + Environment.NewLine);
                }
            }
            catch
            {
                // Logging must never be the reason a command fails.
            }
        }
    }
}
