/*
 * Finds the span of the single T-SQL statement under or just before a caret, as document offsets
 * with an exclusive end. Find first parses the whole script with ScriptDom. Only if that fails
 * does it cut out the GO-delimited batch around the caret, parse that batch alone, and shift the
 * offsets back to document positions. A statement that contains the caret wins. Otherwise the
 * nearest statement ending before the caret is accepted when only separators, whitespace or a line
 * comment lie between them on the same line.
 */
using System.Collections.Generic;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace EvraTor.Execution
{
    /// <summary>
    /// Outcome of a lookup: on failure Start and End stay 0, and on success End is exclusive.
    /// </summary>
    public sealed class CurrentStatementResult
    {
        public bool Success { get; private set; }
        public string ErrorMessage { get; private set; }
        public int Start { get; private set; }
        public int End { get; private set; }
        internal static CurrentStatementResult Fail(string message) => new CurrentStatementResult { ErrorMessage = message };
        internal static CurrentStatementResult Ok(int start, int end) => new CurrentStatementResult { Success = true, Start = start, End = end };
    }

    public static class CurrentStatementFinder
    {
        public static CurrentStatementResult Find(string document, int caret)
        {
            if (string.IsNullOrWhiteSpace(document)) return CurrentStatementResult.Fail("the script is empty.");
            // Clamping lets a caret past the last character still match a statement that ends
            // there, through the trailing check below.
            caret = System.Math.Max(0, System.Math.Min(document.Length, caret));
            var statements = TopLevelStatements(document, 0, out var error)
                             ?? StatementsOfBatchAt(document, caret, out error);
            if (statements == null)
                return CurrentStatementResult.Fail("the batch the caret is in does not parse (" + error + "). Select the statement and press F5 instead.");
            foreach (var s in statements)
                if (s.Start <= caret && caret < s.End) return CurrentStatementResult.Ok(s.Start, s.End);
            // Picks the statement with the greatest End at or before the caret. When none exists
            // the default tuple (0,0) comes back, and the End > 0 test turns that into a failure.
            var last = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OrderByDescending(
                System.Linq.Enumerable.Where(statements, s => s.End <= caret), s => s.End));
            if (last.End > 0 && OnlyTrailingOnSameLine(document, last.End, caret))
                return CurrentStatementResult.Ok(last.Start, last.End);
            return CurrentStatementResult.Fail("the caret is not in a statement.");
        }

        private static List<(int Start, int End)> TopLevelStatements(string sql, int offset, out string error)
        {
            error = null;
            var parser = new TSql170Parser(initialQuotedIdentifiers: true);
            TSqlFragment fragment;
            IList<ParseError> errors;
            using (var reader = new System.IO.StringReader(sql))
                fragment = parser.Parse(reader, out errors);
            // The reported line counts from the start of the parsed text, so in the batch fallback
            // it is relative to the batch, not the document.
            if (errors != null && errors.Count > 0)
            {
                error = string.Format("line {0}: {1}", errors[0].Line, errors[0].Message);
                return null;
            }
            var script = fragment as TSqlScript;
            // An empty list is not null, so it does not trigger the batch fallback in Find and
            // leads to the "not in a statement" failure instead.
            if (script == null) return new List<(int, int)>();
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Where(System.Linq.Enumerable.SelectMany(script.Batches, b => b.Statements),
                    s => s.StartOffset >= 0 && s.FragmentLength > 0),
                s => (Start: offset + s.StartOffset, End: offset + s.StartOffset + s.FragmentLength)));
        }

        private static List<(int Start, int End)> StatementsOfBatchAt(string document, int caret, out string error)
        {
            var (batchStart, batchEnd) = BatchAt(document, caret);
            return TopLevelStatements(document.Substring(batchStart, batchEnd - batchStart), batchStart, out error);
        }

        /// <summary>
        /// Tokenizes the whole document, ignoring errors, and walks the GO tokens: each batch ends
        /// at its GO token, and the next begins after the newline ending the GO line. For "SELECT
        /// 1\nGO\nSELECT 2" the GO is at 9 and the separator at 12, so caret 5 gives (0,9), caret
        /// 10 on the GO line also gives (0,9), and caret 14 gives (12,20).
        /// </summary>
        internal static (int BatchStart, int EndExclusive) BatchAt(string document, int caret)
        {
            var parser = new TSql170Parser(initialQuotedIdentifiers: true);
            IList<TSqlParserToken> tokens;
            using (var reader = new System.IO.StringReader(document))
            {
                IList<ParseError> errors;
                tokens = parser.GetTokenStream(reader, out errors);
            }
            int batchStart = 0;
            foreach (var token in tokens ?? new TSqlParserToken[0])
            {
                if (token.TokenType != TSqlTokenType.Go) continue;
                int lineEnd = document.IndexOf('\n', token.Offset);
                int sep = lineEnd < 0 ? document.Length : lineEnd + 1;
                if (caret < sep) return (batchStart, token.Offset);
                batchStart = sep;
            }
            return (batchStart, document.Length);
        }

        /// <summary>
        /// True when the range from..caret holds only ';', spaces, tabs and CR, optionally followed
        /// by a '--' comment that reaches the caret without a line break. An empty range counts as
        /// true.
        /// </summary>
        private static bool OnlyTrailingOnSameLine(string document, int from, int caret)
        {
            for (int i = from; i < caret; i++)
            {
                char c = document[i];
                if (c == '\n') return false;
                if (c == '-' && i + 1 < document.Length && document[i + 1] == '-')
                    return document.IndexOf('\n', i, caret - i) < 0;
                if (c != ';' && c != ' ' && c != '\t' && c != '\r') return false;
            }
            return true;
        }
    }
}
