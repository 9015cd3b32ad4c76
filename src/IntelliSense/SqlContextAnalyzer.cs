using System;
using System.Collections.Generic;
using System.IO;
using EvraTor.Execution;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace EvraTor.IntelliSense
{
    /// <summary>
    /// What the text before the caret is, read from its tokens, so a key handler can decide
    /// cheaply whether it has anything to do before anything is parsed.
    /// </summary>
    internal static class SqlContextAnalyzer
    {
        internal enum CompletionType { None, StarExpansion }

        internal sealed class Analysis
        {
            public CompletionType Type { get; set; }
            /// <summary>The length of the "*" or "alias.*" that ends at the caret.</summary>
            public int StarReplaceLength { get; set; }
        }

        /// <summary>
        /// StarExpansion when the caret follows a * (or alias.*) that stands where a select-list
        /// item does: after SELECT, DISTINCT, ALL, TOP (n) [PERCENT | WITH TIES] or a comma.
        /// </summary>
        public static Analysis Analyze(string text, int caret)
        {
            var none = new Analysis { Type = CompletionType.None };
            if (string.IsNullOrEmpty(text) || caret <= 0 || caret > text.Length)
                return none;

            var (start, _) = GetBatchSpan(text, caret);
            IList<TSqlParserToken> tokens;
            using (var reader = new StringReader(text.Substring(start, caret - start)))
                tokens = new TSql170Parser(true).GetTokenStream(reader, out _);
            int at = Previous(tokens, tokens?.Count ?? 0);
            if (at < 0 || tokens[at].TokenType != TSqlTokenType.Star || start + tokens[at].Offset + 1 != caret)
                return none;

            // alias.* or schema.table.*: the names and dots before the star go with it.
            int first = at;
            for (int i = Previous(tokens, at); i >= 0 && tokens[i].TokenType == TSqlTokenType.Dot; i = Previous(tokens, i))
            {
                int name = Previous(tokens, i);
                if (name < 0 || !IsName(tokens[name].TokenType))
                    return none;
                first = name;
                i = name;
            }

            int before = Previous(tokens, first);
            if (before < 0 || !StartsSelectItem(tokens, before))
                return none;
            return new Analysis { Type = CompletionType.StarExpansion, StarReplaceLength = caret - (start + tokens[first].Offset) };
        }

        private static bool StartsSelectItem(IList<TSqlParserToken> tokens, int i)
        {
            var t = tokens[i];
            switch (t.TokenType)
            {
                case TSqlTokenType.Select:
                case TSqlTokenType.Distinct:
                case TSqlTokenType.All:
                case TSqlTokenType.Comma:
                case TSqlTokenType.Percent:
                    return true;
                case TSqlTokenType.Identifier:
                    // WITH TIES ends a TOP clause.
                    return string.Equals(t.Text, "TIES", StringComparison.OrdinalIgnoreCase);
                case TSqlTokenType.RightParenthesis:
                    // TOP (n): walk back to the matching paren and look for TOP before it.
                    int depth = 0;
                    for (int j = i; j >= 0; j--)
                    {
                        if (tokens[j].TokenType == TSqlTokenType.RightParenthesis) depth++;
                        else if (tokens[j].TokenType == TSqlTokenType.LeftParenthesis && --depth == 0)
                        {
                            int top = Previous(tokens, j);
                            return top >= 0 && tokens[top].TokenType == TSqlTokenType.Top;
                        }
                    }
                    return false;
                case TSqlTokenType.Integer:
                    // TOP 10 without parentheses.
                    int k = Previous(tokens, i);
                    return k >= 0 && tokens[k].TokenType == TSqlTokenType.Top;
                default:
                    return false;
            }
        }

        /// <summary>The GO-separated batch the caret is in, as (Start, Length).</summary>
        public static (int Start, int Length) GetBatchSpan(string text, int caret)
        {
            var (start, end) = CurrentStatementFinder.BatchAt(text ?? "", caret);
            return (start, end - start);
        }

        /// <summary>
        /// For a batch that does not parse: the run of non-blank lines around the caret, the way
        /// statements are set apart in a query window, kept within the batch.
        /// </summary>
        public static (int Start, int Length) GetStatementSpan(string text, int caret)
        {
            var (batchStart, batchLength) = GetBatchSpan(text, caret);
            int batchEnd = batchStart + batchLength;
            caret = Math.Max(batchStart, Math.Min(batchEnd, caret));

            int start = LineStart(text, caret, batchStart);
            while (start > batchStart)
            {
                int above = LineStart(text, start - 1, batchStart);
                if (string.IsNullOrWhiteSpace(text.Substring(above, start - 1 - above)))
                    break;
                start = above;
            }

            int end = LineEnd(text, caret, batchEnd);
            while (end < batchEnd)
            {
                int below = LineEnd(text, end + 1, batchEnd);
                if (string.IsNullOrWhiteSpace(text.Substring(end + 1, below - end - 1)))
                    break;
                end = below;
            }
            return (start, end - start);
        }

        private static int LineStart(string text, int pos, int min)
        {
            int nl = pos > min ? text.LastIndexOf('\n', pos - 1, pos - min) : -1;
            return nl < 0 ? min : nl + 1;
        }

        private static int LineEnd(string text, int pos, int max)
        {
            int nl = pos < max ? text.IndexOf('\n', pos, max - pos) : -1;
            return nl < 0 ? max : nl;
        }

        private static int Previous(IList<TSqlParserToken> tokens, int i)
        {
            for (--i; i >= 0; i--)
            {
                var type = tokens[i].TokenType;
                if (type != TSqlTokenType.WhiteSpace && type != TSqlTokenType.SingleLineComment
                    && type != TSqlTokenType.MultilineComment && type != TSqlTokenType.EndOfFile)
                    return i;
            }
            return -1;
        }

        private static bool IsName(TSqlTokenType type) =>
            type == TSqlTokenType.Identifier || type == TSqlTokenType.QuotedIdentifier
            || type == TSqlTokenType.AsciiStringOrQuotedIdentifier || type == TSqlTokenType.Variable;
    }
}
