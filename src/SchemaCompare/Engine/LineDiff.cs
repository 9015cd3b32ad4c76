using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace EvraTor.SchemaCompare.Engine
{
    /// <summary>Line-by-line comparison of two normalised texts.</summary>
    public static class LineDiff
    {
        private static readonly Regex Blanks = new Regex(@"\s+", RegexOptions.Compiled);

        /// <summary>
        /// Equal line for line; ignoring whitespace, equal once every run of whitespace, line
        /// breaks included, counts as one blank, so a statement laid out on other lines still
        /// compares equal.
        /// </summary>
        public static bool AreEqual(string left, string right, bool ignoreCase, bool ignoreWhitespace)
        {
            var comparer = ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
            if (ignoreWhitespace)
                return comparer.Equals(Blanks.Replace(left ?? "", " ").Trim(), Blanks.Replace(right ?? "", " ").Trim());
            return Lines(left, false).SequenceEqual(Lines(right, false), comparer);
        }

        internal static List<string> Lines(string text, bool ignoreWhitespace)
        {
            var lines = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            if (!ignoreWhitespace)
                return lines.ToList();
            return lines.Select(l => Blanks.Replace(l, " ").Trim()).Where(l => l.Length > 0).ToList();
        }
    }
}
