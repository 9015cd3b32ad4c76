using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace EvraTor.ScriptCast
{
    /// <summary>
    /// Splits a T-SQL script into batches on GO lines, with the repeat count
    /// SSMS accepts (GO 5). A GO line is "go" with an optional count and an
    /// optional trailing line comment, case-insensitively. Comments and string
    /// literals are tracked, so a quoted GO or a commented one never ends a
    /// batch. The scan is a T-SQL lex, not a parse: quoting forms beyond ' "
    /// and [] can still split a batch that SSMS would keep whole.
    /// </summary>
    internal sealed class ScriptBatch
    {
        public ScriptBatch(string text, int repeatCount, int startLine)
        {
            Text = text;
            RepeatCount = repeatCount;
            StartLine = startLine;
        }

        public string Text { get; }
        public int RepeatCount { get; }
        public int StartLine { get; }
    }

    internal static class BatchSplitter
    {
        // A GO line: optional leading whitespace, an optional repeat count and an
        // optional trailing "--" comment.
        private static readonly Regex GoLine = new Regex(
            @"^\s*go(?:\s+(\d+))?\s*(?:--.*)?$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public static List<ScriptBatch> Split(string script)
        {
            var batches = new List<ScriptBatch>();
            if (string.IsNullOrEmpty(script))
                return batches;

            // CRLF and a lone CR both become one break, so each counts as one line. Batches are
            // rejoined with CRLF.
            var normalized = script.Replace("\r\n", "\n").Replace('\r', '\n');
            var lines = normalized.Split('\n');
            var text = new StringBuilder();
            int parts = 0, startLine = 1;
            int commentDepth = 0;  // T-SQL /* */ nest
            char openQuote = '\0';

            for (int i = 0; i < lines.Length; i++)
            {
                var line = lines[i];

                // GO only separates batches outside block comments and literals.
                if (commentDepth == 0 && openQuote == '\0')
                {
                    var m = GoLine.Match(line);
                    if (m.Success)
                    {
                        int count = 1;
                        // A missing, zero or too-large count runs the batch once. int.TryParse
                        // fails on overflow rather than wrapping.
                        if (m.Groups[1].Success && int.TryParse(m.Groups[1].Value, out int c) && c > 0)
                            count = c;
                        Add(batches, text, count, startLine);
                        text.Clear();
                        parts = 0;
                        // The next batch starts on the line after the GO, counted from 1. A GO at
                        // index 4 (line 5) starts the next batch at line 6.
                        startLine = i + 2;
                        continue;
                    }
                }

                // Lex state carries across lines, so a literal or block comment left open turns
                // the following GO lines into plain text.
                ScanLine(line, ref commentDepth, ref openQuote);

                // parts counts the lines already in the batch, so CRLF goes only between lines.
                if (parts++ > 0) text.Append("\r\n");
                text.Append(line);
            }

            // Text after the last GO, or the whole script when there is none, forms the final
            // batch with one run.
            Add(batches, text, 1, startLine);
            return batches;
        }

        // Drops leading blank lines, keeping the start line in step, and trailing
        // whitespace; a blank batch is skipped.
        private static void Add(List<ScriptBatch> batches, StringBuilder text, int repeat, int startLine)
        {
            var s = text.ToString();
            // A blank batch is dropped together with its repeat count, so "GO" followed by "GO 3"
            // adds nothing.
            if (s.Trim().Length == 0) return;

            int leading = 0;
            while (true)
            {
                int newline = s.IndexOf('\n');
                if (newline < 0) break;
                // Each line still ends in CR here, and Trim removes it. A batch reported from line
                // 6 whose first two lines are blank comes out starting at line 8.
                if (s.Substring(0, newline).Trim().Length != 0) break;
                s = s.Substring(newline + 1);
                leading++;
            }

            batches.Add(new ScriptBatch(s.TrimEnd(), repeat, startLine + leading));
        }

        private static void ScanLine(string line, ref int commentDepth, ref char openQuote)
        {
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                char next = i + 1 < line.Length ? line[i + 1] : '\0';

                if (openQuote != '\0')
                {
                    if (c == openQuote)
                    {
                        // A doubled closing character is an escape and keeps the literal open. For
                        // [ the closer is ].
                        if (next == openQuote) i++;  // escaped '' "" ]]
                        else openQuote = '\0';
                    }
                    continue;
                }

                if (commentDepth > 0)
                {
                    if (c == '/' && next == '*') { commentDepth++; i++; }
                    else if (c == '*' && next == '/') { commentDepth--; i++; }
                    continue;
                }

                switch (c)
                {
                    // This point is reached only outside quotes and comments, so a -- inside a
                    // literal stays part of the text.
                    case '-' when next == '-':
                        return;                     // line comment: rest is ignored
                    case '/' when next == '*':
                        commentDepth = 1; i++;
                        break;
                    case '\'':
                        openQuote = '\'';
                        break;
                    case '"':
                        openQuote = '"';
                        break;
                    case '[':
                        openQuote = ']';
                        break;
                }
            }
        }
    }
}
