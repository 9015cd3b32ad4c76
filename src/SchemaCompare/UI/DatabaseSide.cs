using System;
using System.IO;
using System.Linq;
using System.Threading;
using EvraTor.Export;
using EvraTor.SchemaCompare.Engine;

namespace EvraTor.SchemaCompare.UI
{
    /// <summary>A side written mssql://server/database is a database, not a folder.</summary>
    /// <remarks>
    /// It is scripted fresh each time it's compared, into a folder of the app's
    /// own, and then loaded the way a folder of scripts is.
    /// </remarks>
    public static class DatabaseSide
    {
        public const string Prefix = "mssql://";

        /// <summary>True for text written with the mssql:// prefix.</summary>
        public static bool IsDatabase(string text)
        {
            // Leading whitespace is allowed before the prefix, and the prefix's case is ignored.
            return text != null && text.Trim().StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);
        }

        public static string Format(string server, string database)
        {
            return Prefix + server.Trim() + "/" + database.Trim();
        }

        public static bool TryParse(string text, out string server, out string database)
        {
            server = database = null;
            if (!IsDatabase(text))
            {
                return false;
            }

            string rest = text.Trim().Substring(Prefix.Length);
            int slash = rest.IndexOf('/');
            if (slash <= 0 || slash == rest.Length - 1)
            {
                return false;
            }

            server = rest.Substring(0, slash);
            // Any further slashes stay in the database part, so "a/b/c" gives server "a" and
            // database "b/c".
            database = rest.Substring(slash + 1);
            return true;
        }

        /// <param name="side">Names this side's own scratch folder.</param>
        public static SchemaSet Load(string text, string connectionString, string side,
                                     Action<string> progress, CancellationToken ct = default(CancellationToken))
        {
            if (!TryParse(text, out string server, out string database))
            {
                throw new ArgumentException("'" + text + "' is not " + Format("server", "database") + ".");
            }

            // One folder per side, wiped each time, so nothing left over from
            // an earlier run is read.
            string folder = Path.Combine(CacheRoot, side);
            if (Directory.Exists(folder))
            {
                // The folder is shared by every compare of this side, so two compares of the same
                // side at once would clash.
                Directory.Delete(folder, true);
            }

            // Names are sanitized because server names such as "host\instance" can hold characters
            // not allowed in a path.
            string path = Path.Combine(folder,
                ExportFileNaming.SanitizeFileName(server),
                ExportFileNaming.SanitizeFileName(database));

            progress?.Invoke("Scripting " + database + " on " + server + "…");
            var scripted = SchemaExportService.ExportToFolder(
                connectionString, new[] { database }, path, false,
                message => progress?.Invoke(server + "/" + database + ": " + message), ct);

            // Only one database is exported, so any failure means this side has nothing to
            // compare.
            if (scripted.FailedDatabases.Count > 0)
            {
                // The compare is all-or-nothing rather than half a side missing.
                throw new InvalidOperationException(
                    scripted.Warnings.FirstOrDefault()
                    ?? database + " on " + server + " couldn't be scripted.");
            }

            var set = ObjectExtractor.Load(path, progress, ct);

            // Objects in folders that couldn't be listed never appear as a
            // file at all, which the diff can't tell apart from being deleted.
            foreach (var (_, folderName) in scripted.UnreadFolders)
            {
                set.Warnings.Add(folderName + ": couldn't be read from the server, "
                    + "so none are on this side. Any shown as only on the other "
                    + "side may not be.");
            }

            // Likewise for single files that weren't written.
            foreach (string file in scripted.UnwrittenFiles)
            {
                set.Warnings.Add("Not scripted, so missing from this side: "
                    + SourceLoader.MakeRelative(path, file));
            }

            // Export warnings come after the explanations of unread folders and unwritten files.
            set.Warnings.AddRange(scripted.Warnings);

            set.Kind = SourceKind.Database;
            return set;
        }

        /// <summary>
        /// Machine-local, since these scripts are regenerated every time and aren't worth roaming.
        /// </summary>
        private static readonly string CacheRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EvraTor", "SchemaCompare", "Databases");
    }
}
