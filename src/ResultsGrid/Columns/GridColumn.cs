using System;
using System.Collections.Generic;
using System.Linq;

namespace EvraTor.ResultsGrid.Columns
{
    /// <summary>One column of a results grid, as offered by Go to Column.</summary>
    internal sealed class GridColumnEntry
    {
        /// <summary>0 for the grid that has focus, otherwise the grid's position in the list plus one.</summary>
        public int GridOrder { get; set; }

        /// <summary>"Result 2" — only set when more than one result grid is found.</summary>
        public string GridLabel { get; set; }

        /// <summary>Storage (1-based) index — fed straight to GridControl.GetHeaderInfo and SelectionColumn.</summary>
        public int StorageColumn { get; set; }

        /// <summary>On-screen position, for ordering the list the way the user sees it.</summary>
        public int Position { get; set; }

        public string Name { get; set; }

        public string DataType { get; set; }

        public object Grid { get; set; }    // Microsoft.SqlServer.Management.UI.Grid.GridControl
    }

    /// <summary>
    /// Scoring for the Go to Column quick-pick. Exact beats prefix beats a word boundary beats a plain
    /// substring beats initials. Results stay grouped by grid; inside a grid, ties are broken by
    /// on-screen position. Pure logic — no VS types.
    /// </summary>
    internal static class GridColumnMatcher
    {
        /// <summary>
        /// Tiers are 100 apart and only compared within one grid, because grid order sorts first.
        /// </summary>
        public const int Exact = 500;
        public const int Prefix = 400;
        public const int WordStart = 300;
        public const int Substring = 200;
        public const int Initials = 100;
        public const int NoMatch = -1;

        /// <summary>Blank query → every column (in grid and on-screen order). Otherwise matches, best first.</summary>
        public static List<GridColumnEntry> Filter(IEnumerable<GridColumnEntry> entries, string query)
        {
            query = (query ?? "").Trim();

            // OrderBy is stable, so within a grid equal scores keep screen order via Position;
            // with a blank query every score is 0 and the list is grid then screen order.
            return entries
                .Select(e => new { e, score = Score(e.Name, query) })
                .Where(x => x.score != NoMatch)
                .OrderBy(x => x.e.GridOrder)
                .ThenByDescending(x => x.score)
                .ThenBy(x => x.e.Position)
                .Select(x => x.e)
                .ToList();
        }

        public static int Score(string name, string query)
        {
            name = name ?? "";
            // An empty or whitespace query (trimmed by Filter) matches every name with score 0.
            if (string.IsNullOrEmpty(query)) return 0;

            if (string.Equals(name, query, StringComparison.OrdinalIgnoreCase)) return Exact;
            if (name.StartsWith(query, StringComparison.OrdinalIgnoreCase)) return Prefix;

            int index = name.IndexOf(query, StringComparison.OrdinalIgnoreCase);
            // Index 0 was already a prefix; the loop walks every later occurrence, so "ID" in
            // "PaidTargetId" scores as a word start at its last hit even though the first hit is
            // mid-word.
            if (index > 0)
            {
                for (int i = index; i >= 0; i = i + 1 < name.Length ? name.IndexOf(query, i + 1, StringComparison.OrdinalIgnoreCase) : -1)
                {
                    // Word start: after a separator, an UpperCamel boundary or a digit boundary.
                    if (IsWordStart(name, i)) return WordStart;
                }
                // Occurs only mid-word, never at a boundary.
                return Substring;
            }

            // Reached when the query is not a contiguous substring at all.
            return MatchesInitials(name, query) ? Initials : NoMatch;
        }

        private static bool IsWordStart(string name, int i)
        {
            if (i == 0) return true;
            char prev = name[i - 1], cur = name[i];
            // Any non-letter-or-digit before, such as '_' or a space, starts a word.
            if (!char.IsLetterOrDigit(prev)) return true;
            if (char.IsUpper(cur) && char.IsLower(prev)) return true;
            // A change between digit and non-digit starts a word, so in "Addr2" the '2' begins
            // one.
            return char.IsDigit(cur) != char.IsDigit(prev);
        }

        /// <summary>ti matches TargetId, ca matches CreatedAt — split on whatever the name is split by.</summary>
        private static bool MatchesInitials(string name, string query)
        {
            int q = 0;
            for (int i = 0; i < name.Length && q < query.Length; i++)
            {
                // Initials are matched greedily in order and must consume the whole query; "tid"
                // matches "TargetId" only if a third word starts with 'd'.
                if (IsWordStart(name, i) && char.IsLetterOrDigit(name[i])
                    && char.ToUpperInvariant(name[i]) == char.ToUpperInvariant(query[q])) q++;
            }
            return q == query.Length;
        }
    }
}
