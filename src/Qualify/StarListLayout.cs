using System;
using System.Collections.Generic;
using System.Linq;

namespace EvraTor.Qualify
{
    /// <summary>
    /// How a generated list of columns lays out - one line, or one column per line - and its comma style.
    /// Stacked output puts a comma at the end or the start of each line; one line uses ", ".
    /// </summary>
    internal sealed class StarListLayout
    {
        /// <summary>Prepended to every line after the first - the indent of the line the output lands on.</summary>
        public string Indent { get; set; } = "";

        /// <summary>Line ending for stacked output.</summary>
        public string NewLine { get; set; } = "\r\n";

        public bool Stacked { get; set; }

        /// <summary>Stacked and commas-first (", col") rather than commas-last ("col,").</summary>
        public bool LeadingCommas { get; set; }

        /// <summary>Keep <see cref="Indent"/> whole for a leading-comma separator instead of trimming its trailing two spaces, which lines the commas up with the commas-last ones. Off by default.</summary>
        public bool LeadingCommaKeepIndent { get; set; }

        /// <summary>The leading whitespace of a line - the thing a star is usually first on.</summary>
        public static string IndentFor(string lineTextBeforeStar)
        {
            // Every character before the star becomes a space, but tabs stay tabs, so the indent
            // lines up under the star even when the line has text before it. For example,
            // "\tSELECT " becomes a tab followed by seven spaces.
            return new string((lineTextBeforeStar ?? "").Select(c => c == '\t' ? '\t' : ' ').ToArray());
        }

        public string Join(IReadOnlyList<string> items)
        {
            // One-line output ignores Indent and NewLine; an empty list gives "" in every layout.
            if (!Stacked) return string.Join(", ", items);
            if (!LeadingCommas) return string.Join("," + NewLine + Indent, items);

            // With leading commas, trimming two spaces lets the ", " take their place, so the
            // column names line up with the first item. For example, an indent of six spaces
            // becomes a separator of four spaces plus ", ". Indents shorter than two trailing
            // spaces are kept whole.
            string separatorIndent = LeadingCommaKeepIndent || !Indent.EndsWith("  ", StringComparison.Ordinal)
                                         ? Indent
                                         : Indent.Substring(0, Indent.Length - 2);
            return string.Join(NewLine + separatorIndent + ", ", items);
        }
    }
}
