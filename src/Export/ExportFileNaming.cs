using System.Text.RegularExpressions;

namespace EvraTor.Export
{
    internal static class ExportFileNaming
    {
        private static readonly Regex Forbidden = new Regex(@"[<>:""/\\|?*\x00-\x1F]", RegexOptions.Compiled);

        /// <summary>A name made safe for a file or folder: characters Windows forbids become underscores.</summary>
        public static string SanitizeFileName(string name) => Forbidden.Replace(name ?? "", "_");
    }
}
