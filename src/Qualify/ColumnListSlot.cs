using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace EvraTor.Qualify
{
    /// <summary>What a column list takes: the queried tables' columns, or an INSERT target's own.</summary>
    internal enum ColumnListKind { QueryList, InsertColumns }

    /// <summary>
    /// Where the caret stands inside a written-out column list: GROUP BY / ORDER BY / PARTITION BY,
    /// CUBE / ROLLUP (queried columns) or INSERT INTO t (columns) (the target's own columns).
    /// </summary>
    internal sealed class ColumnListSlot
    {
        /// <summary>
        /// Tokens that end the backward walk and the forward scan of listed names. Reaching one at
        /// paren depth 0 means the caret is outside any column list.
        /// </summary>
        private static readonly HashSet<TSqlTokenType> ClauseWords = new HashSet<TSqlTokenType>
        {
            TSqlTokenType.Select, TSqlTokenType.From, TSqlTokenType.Where, TSqlTokenType.Having,
            TSqlTokenType.Union, TSqlTokenType.Except, TSqlTokenType.Intersect, TSqlTokenType.Values,
            TSqlTokenType.Set, TSqlTokenType.Insert, TSqlTokenType.Update, TSqlTokenType.Delete,
            TSqlTokenType.Join, TSqlTokenType.On, TSqlTokenType.Semicolon, TSqlTokenType.Into,
            TSqlTokenType.Option, TSqlTokenType.Exec, TSqlTokenType.Execute, TSqlTokenType.Declare,
            TSqlTokenType.Begin, TSqlTokenType.Go,
        };

        public ColumnListKind Kind { get; private set; }
        /// <summary>The target table written in the INSERT's column list (may be under-qualified).</summary>
        public QualifierTableName Target { get; private set; }
        /// <summary>The columns already listed in the INSERT's column list (unquoted).</summary>
        public IReadOnlyList<string> Listed { get; private set; } = Array.Empty<string>();

        /// <summary>
        /// Null unless <paramref name="caret"/> stands in a written-out column list.
        /// A tokenization failure returns null, not a guess.
        /// </summary>
        public static ColumnListSlot Find(string sql, int caret)
        {
            // Caret 0 has no token before it, and a caret past the end is out of range. Both give
            // null.
            if (string.IsNullOrEmpty(sql) || caret <= 0 || caret > sql.Length)
                return null;

            IList<TSqlParserToken> tokens;
            try
            {
                var parser = new TSql170Parser(initialQuotedIdentifiers: true);
                // Only the token stream is used and parse errors are discarded, so half-typed SQL
                // still yields tokens.
                tokens = parser.GetTokenStream(new StringReader(sql), out _);
            }
            catch { return null; }
            if (tokens == null)
                return null;

            // The last token ending at or before the caret; a caret strictly inside any token but
            // whitespace, or just before a name, means the user is mid-word — not a slot.
            int at = -1;
            for (int i = 0; i < tokens.Count; i++)
            {
                var t = tokens[i];
                if (t.TokenType == TSqlTokenType.EndOfFile)
                    break;
                int ends = t.Offset + (t.Text?.Length ?? 0);
                // A caret strictly inside a non-whitespace token, as in "Cust|omer", means the
                // user is still typing that word.
                if (t.Offset < caret && caret < ends && t.TokenType != TSqlTokenType.WhiteSpace)
                    return null;
                // A caret touching the start of a name, as in "|Name", means that name is being
                // edited.
                if (t.Offset == caret && IsName(t.TokenType))
                    return null;
                // A token ending exactly at the caret counts. In "GROUP BY|", at points to BY.
                if (ends <= caret && !IsTrivia(t.TokenType))
                    at = i;
            }
            if (at < 0)
                return null;

            // Only a caret right after BY, "(" or "," can begin a new column entry. After a name
            // or any other token the result is null.
            switch (tokens[at].TokenType)
            {
                // Walk back to the word introducing the list — past commas, names and (...) groups —
                // then classify it: GROUP/ORDER/PARTITION BY → queried; an open paren is classified
                // by what stands before it; any other clause word offers nothing.
                case TSqlTokenType.By:
                case TSqlTokenType.LeftParenthesis:
                case TSqlTokenType.Comma:
                    int depth = 0;
                    // The walk starts on the token at the caret itself. A "(" at depth 0 goes
                    // straight to AfterOpenParen, and a BY is checked against the word before it.
                    for (int i = at; i >= 0; i--)
                    {
                        var t = tokens[i];
                        if (IsTrivia(t.TokenType))
                            continue;
                        if (t.TokenType == TSqlTokenType.LeftParenthesis)
                        {
                            // This "(" pairs with a ")" met further right, so it opens a nested
                            // group such as a function call and is skipped.
                            if (depth > 0) { depth--; continue; }
                            // the paren directly opens the list: CUBE/ROLLUP or an INSERT's column list
                            return AfterOpenParen(tokens, i);
                        }
                        if (t.TokenType == TSqlTokenType.RightParenthesis) { depth++; continue; }
                        // Everything inside a skipped (...) group is ignored, clause words
                        // included.
                        if (depth > 0) continue;
                        if (t.TokenType == TSqlTokenType.By)
                        {
                            int prev = Previous(tokens, i);
                            // PARTITION is matched as identifier text, not by a keyword token
                            // type.
                            if (prev >= 0 && (tokens[prev].TokenType == TSqlTokenType.Group
                                              || tokens[prev].TokenType == TSqlTokenType.Order
                                              || IsWord(tokens[prev], "PARTITION")))
                                return new ColumnListSlot { Kind = ColumnListKind.QueryList };
                            return null; // a BY of another clause
                        }
                        if (ClauseWords.Contains(t.TokenType))
                            return null;
                    }
                    return null;
            }
            return null;
        }

        /// <summary>Classifies the list opened by the paren at <paramref name="paren"/>.</summary>
        private static ColumnListSlot AfterOpenParen(IList<TSqlParserToken> tokens, int paren)
        {
            int before = Previous(tokens, paren);
            if (before < 0)
                return null;
            // GROUP BY CUBE ( / ROLLUP ( — both grouping-set list forms sit inside GROUP BY
            if (IsWord(tokens[before], "ROLLUP") || IsWord(tokens[before], "CUBE"))
                return new ColumnListSlot { Kind = ColumnListKind.QueryList };

            // a name chain (table name) directly before the paren, else not an INSERT
            var parts = new List<string>();
            bool separated = true;
            int j = before;
            for (; j >= 0; j = Previous(tokens, j))
            {
                var t = tokens[j];
                // A dot with no name after it records a null part. For example, "db..t" gives (db,
                // null, t).
                if (t.TokenType == TSqlTokenType.Dot) { if (separated) parts.Insert(0, null); separated = true; continue; }
                // Two names with no dot between them, or any other token, end the chain.
                if (!separated || !IsName(t.TokenType))
                    break;
                parts.Insert(0, Unquote(t));
                separated = false;
            }
            // More than four parts cannot be server.database.schema.table. A null last part means
            // a dot stood right before the paren. j < 0 means no keyword precedes the name.
            if (parts.Count == 0 || parts.Count > 4 || parts[parts.Count - 1] == null || j < 0)
                return null;
            var kw = tokens[j].TokenType;
            // INSERT INTO t ( or INSERT t (
            if (kw != TSqlTokenType.Into && kw != TSqlTokenType.Insert)
                return null;
            if (kw == TSqlTokenType.Into)
            {
                int ins = Previous(tokens, j);
                // An INTO that does not follow INSERT is rejected.
                if (ins < 0 || tokens[ins].TokenType != TSqlTokenType.Insert)
                    return null;
            }
            // pad to four levels so the right-aligned name keeps its server / database / schema / table roles
            while (parts.Count < 4)
                parts.Insert(0, null);
            // For example, "dbo.T" is padded to (null, null, dbo, T).
            return new ColumnListSlot
            {
                Kind = ColumnListKind.InsertColumns,
                Target = new QualifierTableName(parts[0], parts[1], parts[2], parts[3]),
                Listed = ListedAfter(tokens, paren),
            };
        }

        /// <summary>The names already typed after the open paren of the same level (to the matching close or the list's end).</summary>
        private static IReadOnlyList<string> ListedAfter(IList<TSqlParserToken> tokens, int paren)
        {
            var listed = new List<string>();
            int depth = 0;
            for (int i = paren + 1; i < tokens.Count; i++)
            {
                var t = tokens[i];
                if (t.TokenType == TSqlTokenType.LeftParenthesis) { depth++; continue; }
                // Only the ")" matching the opening paren stops the scan. Inner parens just move
                // the depth.
                if (t.TokenType == TSqlTokenType.RightParenthesis) { if (depth-- == 0) break; continue; }
                // With no closing paren yet, the scan stops at the next clause word or the end of
                // input. So "INSERT t (a, b, VALUES" lists a and b.
                if (depth == 0 && (ClauseWords.Contains(t.TokenType) || t.TokenType == TSqlTokenType.EndOfFile))
                    break;
                // Variables can form a name chain but are never listed as columns.
                if (depth == 0 && IsName(t.TokenType) && t.TokenType != TSqlTokenType.Variable)
                    listed.Add(Unquote(t));
            }
            return listed;
        }

        /// <summary>
        /// Returns the nearest non-trivia token before i, or -1.
        /// </summary>
        private static int Previous(IList<TSqlParserToken> tokens, int i)
        {
            for (--i; i >= 0; i--)
                if (!IsTrivia(tokens[i].TokenType))
                    return i;
            return -1;
        }

        private static bool IsTrivia(TSqlTokenType type) =>
            type == TSqlTokenType.WhiteSpace || type == TSqlTokenType.MultilineComment || type == TSqlTokenType.SingleLineComment;

        /// <summary>Plain and quoted identifiers and variables.</summary>
        private static bool IsName(TSqlTokenType type) =>
            type == TSqlTokenType.AsciiStringOrQuotedIdentifier
            || type == TSqlTokenType.Identifier || type == TSqlTokenType.QuotedIdentifier || type == TSqlTokenType.Variable;

        private static bool IsWord(TSqlParserToken token, string word) =>
            token.TokenType == TSqlTokenType.Identifier && string.Equals(token.Text, word, StringComparison.OrdinalIgnoreCase);

        private static string Unquote(TSqlParserToken token)
        {
            var s = token.Text ?? "";
            // Doubled closing brackets unescape, so "[a]]b]" becomes "a]b".
            if (s.Length >= 2 && s[0] == '[' && s[s.Length - 1] == ']')
                return s.Substring(1, s.Length - 2).Replace("]]", "]");
            if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"')
                return s.Substring(1, s.Length - 2).Replace("\"\"", "\"");
            return s;
        }
    }
}
