using System;

namespace EvraTor.IntelliSense
{
    /// <summary>
    /// Declarative rules for when a space may commit an IntelliSense completion. The rules are kept
    /// independent of the IDE completion types so they can be unit-tested headlessly; the commit
    /// filter applies them to the session's active item.
    /// </summary>
    internal static class CompletionCommitRules
    {
        /// <summary>
        /// <para>
        /// True when an accepted completion matched what the user typed at a <em>word boundary</em>
        /// — that is, it extends the typed text without inserting anything between: the full
        /// display name or the segment after the last qualifier dot begins with the typed text, or
        /// one of the item's filter terms does.
        /// </para>
        /// <para>
        /// This is the necessary side of the space rule: a candidate that fails it was never a
        /// prefix match, so it must be dismissed outright rather than committed, which would
        /// otherwise corrupt text such as <c>cte.ProdU</c>.
        /// </para>
        /// </summary>
        public static bool IsWordStartMatch(string typed, string displayText, string filterText)
        {
            // An empty typed string would be a prefix of every display name, so it is refused here
            // rather than matching everything.
            if (string.IsNullOrEmpty(typed)) return false;
            string display = displayText ?? string.Empty;
            if (display.StartsWith(typed, StringComparison.OrdinalIgnoreCase)) return true;

            int lastDot = display.LastIndexOf('.');
            // Matches only the segment after the last dot: "dbo.GetOrders" matches typed "Get"
            // through the "GetOrders" segment, and "a.b.Name" is tested only against "Name".
            if (lastDot >= 0 && display.Substring(lastDot + 1).StartsWith(typed, StringComparison.OrdinalIgnoreCase))
                return true;

            char[] space = new char[] { ' ' };
            // Filter terms are separated by spaces. Runs of spaces produce no empty terms, and a
            // null filter yields no terms at all.
            foreach (string term in (filterText ?? string.Empty).Split(space, StringSplitOptions.RemoveEmptyEntries))
            {
                if (term.StartsWith(typed, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Decides whether a space typed while the completion prompt is open may commit the active
        /// item.
        /// </summary>
        /// <param name="typed">The identifier text the user has typed so far (no spaces).</param>
        /// <param name="displayText">The highlighted item's display text (e.g. a two-part
        /// procedure name).</param>
        /// <param name="filterText">The item's filter text.</param>
        public static bool SpaceMayCommit(string typed, string displayText, string filterText)
        {
            // A null typed string is normalised so that whitespace-only and null input both take
            // the nothing-typed refusal below.
            if (typed == null) typed = string.Empty;
            string display = displayText ?? string.Empty;

            // Nothing typed yet — a space means "I'm moving on", not "commit this".
            if (typed.Trim().Length == 0) return false;

            // Committing would embed a space in the typed text: dismiss.
            if (display.IndexOf(' ') >= 0 && typed.IndexOf(' ') < 0) return false;

            // The highlighted item must actually match what was typed.
            if (!IsWordStartMatch(typed, display, filterText)) return false;

            // Spaces never follow a prefix of a reserved identifier: committing it would paste a
            // raw keyword in a non-keyword context (SQL Server itself then requires the name in
            // brackets). Typing a full keyword still commits.
            if (SqlIdentifierQuoting.IsReservedKeyword(typed)
                && !string.Equals(BareName(display), typed, StringComparison.OrdinalIgnoreCase))
                return false;

            // All checks passed: the item is a word-start match, contains no space, and is not a
            // keyword hit on a different name.
            return true;
        }

        /// <summary>
        /// Strips any qualifier so that a typed keyword compares against the unqualified name:
        /// "dbo.Order" gives "Order", and "Order" is returned unchanged.
        /// </summary>
        private static string BareName(string display)
        {
            int lastDot = display.LastIndexOf('.');
            return lastDot < 0 ? display : display.Substring(lastDot + 1);
        }
    }
}
