using EnvDTE;
using EvraTor.Cache;
using Microsoft.VisualStudio.Shell;

namespace EvraTor
{
    /// <summary>What the object commands read from the active document.</summary>
    internal static class EditorHelper
    {
        /// <summary>
        /// The selected text when it lies on one line, else the dotted, possibly bracketed name
        /// under the caret; null when there is none.
        /// </summary>
        public static string GetObjectNameAtCursor(AsyncPackage package)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            var dte = Package.GetGlobalService(typeof(DTE)) as DTE;
            if (!(dte?.ActiveDocument?.Object("TextDocument") is TextDocument document))
                return null;

            var selection = document.Selection;
            if (!selection.IsEmpty && selection.TopPoint.Line == selection.BottomPoint.Line)
                return selection.Text.Trim();

            var point = selection.ActivePoint;
            var line = point.CreateEditPoint().GetLines(point.Line, point.Line + 1);
            return NameAt(line, point.LineCharOffset - 1);
        }

        /// <summary>
        /// The dotted name around a 0-based column: letters, digits, _ @ # $, dots and [bracketed]
        /// or "quoted" parts, which may hold spaces and dots.
        /// </summary>
        internal static string NameAt(string line, int column)
        {
            if (string.IsNullOrEmpty(line))
                return null;
            column = System.Math.Max(0, System.Math.Min(line.Length, column));

            // Each character's quoting is known only from the line's start, so the line is walked
            // once and the name runs are cut where a character outside a name stands.
            int start = 0;
            char close = '\0';
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (close != '\0')
                {
                    if (c == close) close = '\0';
                    continue;
                }
                if (c == '[') close = ']';
                else if (c == '"') close = '"';
                else if (!(char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#' || c == '$' || c == '.'))
                {
                    // The caret right after a name still counts as on it.
                    if (i >= column)
                        return Trim(line.Substring(start, i - start));
                    start = i + 1;
                }
            }
            return Trim(line.Substring(start));
        }

        private static string Trim(string name)
        {
            name = name.Trim('.');
            return name.Length == 0 ? null : name;
        }

        /// <summary>A one- to four-part name split into its parts; missing parts are null.</summary>
        public static (string server, string database, string schema, string name) ParseObjectName(string objectName)
        {
            var parts = SynonymTarget.Parse(objectName);
            return parts == null ? (null, null, null, null) : (parts.Server, parts.Database, parts.Schema, parts.Name);
        }
    }
}
