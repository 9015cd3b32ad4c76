using System;
using System.Text;

namespace EvraTor.Cache
{
    /// <summary>
    /// Case-insensitive text matching with optional whole-word rules, and
    /// building of escaped SQLite LIKE patterns.
    /// </summary>
    internal static class SearchTextMatcher
    {
        /// <summary>
        /// The escape character the built LIKE patterns use; a query using them needs an ESCAPE
        /// clause with this same character.
        /// </summary>
        public const char SqliteLikeEscape = '\\';

        public static bool IsWordChar(char c) =>
            char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#' || c == '$';

        public static bool Contains(string text, string term, bool wholeWord) =>
            IndexOf(text, term, 0, wholeWord) >= 0;

        /// <summary>
        /// Finds the next case-insensitive match from startIndex. With whole-word,
        /// an edge of the term that is an identifier character must not touch
        /// another identifier character in the text.
        /// </summary>
        public static int IndexOf(string text, string term, int startIndex, bool wholeWord)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(term)) return -1;
            // Only an edge that is itself an identifier character is checked, so a term like "(x"
            // matches right after a letter.
            bool edgeWordChar = wholeWord && IsWordChar(term[0]);
            bool lastWordChar = wholeWord && IsWordChar(term[term.Length - 1]);
            int index = startIndex;
            while (index <= text.Length - term.Length)
            {
                index = text.IndexOf(term, index, StringComparison.OrdinalIgnoreCase);
                if (index < 0) break;
                int end = index + term.Length;
                bool left = !edgeWordChar || index == 0 || !IsWordChar(text[index - 1]);
                bool right = !lastWordChar || end == text.Length || !IsWordChar(text[end]);
                if (left && right) return index;
                // Steps one past a rejected hit rather than past the whole term, so an overlapping
                // later match is still found.
                index++;
            }
            return -1;
        }

        /// <summary>
        /// Builds a LIKE pattern that matches the term anywhere. The wildcard
        /// characters % and _ and the escape character itself are escaped with
        /// SqliteLikeEscape.
        /// </summary>
        public static string BuildSqliteLikePattern(string term)
        {
            var sb = new StringBuilder(term.Length + 8);
            sb.Append('%');
            foreach (char ch in term)
            {
                // The escape character is escaped too, so a backslash in the term is matched
                // literally and not read as escaping the next character.
                if (ch == '%' || ch == '_' || ch == '\\') sb.Append('\\');
                sb.Append(ch);
            }
            sb.Append('%');
            return sb.ToString();
        }
    }
}
