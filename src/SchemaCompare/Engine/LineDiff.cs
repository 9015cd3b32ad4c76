using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace EvraTor.SchemaCompare.Engine
{
    public enum DiffKind { Same, Changed, LeftOnly, RightOnly }

    /// <summary>One row of a side-by-side diff; a side the row is missing from is null, numbered 0.</summary>
    public sealed class DiffLine
    {
        public DiffKind Kind { get; set; }
        public string Left { get; set; }
        public string Right { get; set; }
        public int LeftNumber { get; set; }
        public int RightNumber { get; set; }
    }

    /// <summary>Line-by-line comparison of two normalised texts.</summary>
    public static class LineDiff
    {
        /// <summary>Above this many cells the middle of two texts is shown as one change rather than matched.</summary>
        private const long MaxCells = 4000000;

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

        /// <summary>
        /// The rows of a side-by-side diff: the longest run of common lines stays aligned, and
        /// what lies between is paired up as changed lines, the rest as lines on one side only.
        /// </summary>
        public static List<DiffLine> Compare(string left, string right, bool ignoreCase, bool ignoreWhitespace)
        {
            var a = Lines(left, false);
            var b = Lines(right, false);
            var comparer = ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
            string Key(string line) => ignoreWhitespace ? Blanks.Replace(line, " ").Trim() : line;
            bool Same(int i, int j) => comparer.Equals(Key(a[i]), Key(b[j]));
            // Texts the compare calls equal (laid out on other lines) differ in no row.
            bool equal = ignoreWhitespace && AreEqual(left, right, ignoreCase, true);

            int head = 0;
            while (head < a.Count && head < b.Count && Same(head, head)) head++;
            int tail = 0;
            while (tail < a.Count - head && tail < b.Count - head && Same(a.Count - 1 - tail, b.Count - 1 - tail)) tail++;
            int n = a.Count - head - tail, m = b.Count - head - tail;

            // Longest common subsequence of the middle, when it is small enough to tabulate.
            var matches = new List<(int, int)>();
            if ((long)n * m <= MaxCells)
            {
                var length = new int[n + 1, m + 1];
                for (int i = n - 1; i >= 0; i--)
                    for (int j = m - 1; j >= 0; j--)
                        length[i, j] = Same(head + i, head + j) ? length[i + 1, j + 1] + 1 : Math.Max(length[i + 1, j], length[i, j + 1]);
                for (int i = 0, j = 0; i < n && j < m;)
                {
                    if (Same(head + i, head + j)) { matches.Add((head + i, head + j)); i++; j++; }
                    else if (length[i + 1, j] >= length[i, j + 1]) i++;
                    else j++;
                }
            }

            var rows = new List<DiffLine>();
            int x = 0, y = 0;
            void Gap(int toX, int toY)
            {
                while (x < toX || y < toY)
                {
                    var row = new DiffLine();
                    if (x < toX) { row.Left = a[x]; row.LeftNumber = ++x; }
                    if (y < toY) { row.Right = b[y]; row.RightNumber = ++y; }
                    row.Kind = equal ? DiffKind.Same : row.Left != null && row.Right != null ? DiffKind.Changed
                        : row.Left != null ? DiffKind.LeftOnly : DiffKind.RightOnly;
                    rows.Add(row);
                }
            }
            var aligned = Enumerable.Range(0, head).Select(i => (i, i))
                .Concat(matches)
                .Concat(Enumerable.Range(0, tail).Select(k => (a.Count - tail + k, b.Count - tail + k)));
            foreach (var (i, j) in aligned)
            {
                Gap(i, j);
                rows.Add(new DiffLine { Kind = DiffKind.Same, Left = a[i], Right = b[j], LeftNumber = i + 1, RightNumber = j + 1 });
                x = i + 1;
                y = j + 1;
            }
            Gap(a.Count, b.Count);
            return rows;
        }

        /// <summary>Each run of rows that differ, as (first row, last row).</summary>
        public static List<(int Start, int End)> Hunks(IReadOnlyList<DiffLine> rows)
        {
            var hunks = new List<(int, int)>();
            for (int i = 0; i < rows.Count; i++)
            {
                if (rows[i].Kind == DiffKind.Same)
                    continue;
                int start = i;
                while (i + 1 < rows.Count && rows[i + 1].Kind != DiffKind.Same) i++;
                hunks.Add((start, i));
            }
            return hunks;
        }

        /// <summary>No text, as on the side an object is missing from, has no lines.</summary>
        internal static List<string> Lines(string text, bool ignoreWhitespace)
        {
            if (string.IsNullOrEmpty(text))
                return new List<string>();
            var lines = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            if (!ignoreWhitespace)
                return lines.ToList();
            return lines.Select(l => Blanks.Replace(l, " ").Trim()).Where(l => l.Length > 0).ToList();
        }
    }
}
