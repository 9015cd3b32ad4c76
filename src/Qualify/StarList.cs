using System;
using System.Collections.Generic;
using System.Linq;

namespace EvraTor.Qualify
{
    /// <summary>
    /// One column a * may expand to.
    /// </summary>
    internal sealed class StarColumn
    {
        public StarColumn(string table, string alias, string column, string text, int tableIndex)
        {
            Table = table;
            Alias = alias;
            Column = column;
            Text = text;
            TableIndex = tableIndex;
        }

        public string Table { get; }                // the FROM table's own name
        public string Alias { get; }                // the alias in this statement, null if none
        public string Column { get; }
        public string Text { get; }                 // table.column -- what is inserted when ticked
        public int TableIndex { get; }              // for ordering by table
    }

    /// <summary>
    /// How an expanded column list is laid out.
    /// </summary>
    internal sealed class StarListLayout
    {
        /// <summary>
        /// "\r\n" applies only when the caller sets no line ending.
        /// </summary>
        public string NewLine { get; set; } = "\r\n";           // the statement's own line ending, \n or \r\n
        public bool Stacked { get; set; }
        public bool LeadingCommas { get; set; }
        public bool LeadingCommaKeepIndent { get; set; }        // On: the comma keeps the full indent

        // The whitespace at the head of the line the star is on.
        public string Indent { get; set; } = "";

        /// <summary>
        /// Indentation that preserves the author's own choice of spaces and
        /// tabs: each character that was before the star is echoed.  A tab
        /// counts as a tab, anything else as a space.
        /// </summary>
        public static string IndentFor(string lineTextBeforeStar) =>
            new string((lineTextBeforeStar ?? "").Select(c => c == '\t' ? '\t' : ' ').ToArray());

        public string Join(IReadOnlyList<string> items)
        {
            // Unstacked, the list stays on one line: "a.x, a.y".
            if (!Stacked)
                return string.Join(", ", items);

            if (!LeadingCommas)
                return string.Join("," + NewLine + Indent, items);

            // Unless the indent is to be kept, a leading comma steps back
            // two spaces so the columns stay lined up under each other.
            string prefix = LeadingCommaKeepIndent || !Indent.EndsWith("  ", StringComparison.Ordinal)
                ? Indent
                : Indent.Substring(0, Indent.Length - 2);

            // The first item gets no prefix. An empty list gives an empty string, and one item
            // comes back alone.
            return string.Join(NewLine + prefix + ", ", items);
        }
    }
}
