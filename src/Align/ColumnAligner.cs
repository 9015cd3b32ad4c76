/*
 * Lines up one token across the lines of a SQL text by changing only the whitespace in front of
 * it, so that each occurrence starts at the same visual column. A first pass runs a small lexer
 * over every line to record the comment and quote state each line starts in. Each line can then be
 * searched on its own while skipping text inside strings, brackets and block comments. Each
 * alignment pass takes the next usable occurrence per line, pads every head to the widest one and
 * notes where to resume. With everyOccurrence, passes repeat until fewer than two lines still hold
 * the token. Line endings are kept as found.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace EvraTor.Align
{
    /// <summary>
    /// Text is always set: it is the input, or "" for null, when nothing was aligned.
    /// </summary>
    public sealed class AlignResult
    {
        public string Text { get; internal set; }
        public int LinesAligned { get; internal set; }
        public bool Changed { get; internal set; }
    }

    public static class ColumnAligner
    {
        private const string OperatorChars = "<>!=+-*/%&|^~";

        public static AlignResult Align(string text, string token,
            bool everyOccurrence = false, bool useTabs = false, int tabSize = 4)
        {
            var result = new AlignResult { Text = text ?? "" };
            token = token?.Trim();
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(token))
                return result;
            // A tab size below 1 falls back to 4, which keeps the tab-stop divisions from dividing
            // by zero.
            if (tabSize < 1)
                tabSize = 4;

            // everyOccurrence also lets the matcher accept tokens nested inside parentheses.
            var matcher = new Matcher(token, everyOccurrence);
            var (lines, endings) = SplitLines(text);

            // first pass collects each line's entry state so each line can later be
            // scanned on its own
            var states = new LexState[lines.Count];
            var state = default(LexState);
            for (int n = 0; n < lines.Count; n++)
            {
                states[n] = state;
                // With from at int.MaxValue no match is reported, so only the lexer state at the
                // end of the line is carried into the next one.
                state = Scan(lines[n], state, matcher, int.MaxValue, out _);
            }

            var column = new int[lines.Count];
            var changed = new bool[lines.Count];
            // Pos is where the token starts; Head is the text before it with trailing blanks cut;
            // HeadWidth is that head's visual width; Bump is 1 when blanks were cut.
            var pending = new List<(int Line, int Pos, string Head, int HeadWidth, int Bump)>();

            do
            {
                // one alignment pass: freeze a column for every line still holding the
                // token, set the columns to a common width, and rebuild the line
                pending.Clear();
                for (int n = 0; n < lines.Count; n++)
                {
                    // column[n] is 0 on the first pass and afterwards points just past the token
                    // aligned on this line, so each pass takes the next occurrence.
                    int p = FindNext(lines[n], states[n], matcher, column[n]);
                    if (p < 0)
                        continue;
                    string head = lines[n].Substring(0, p).TrimEnd(' ', '\t');
                    // Example: "a  AS x" gives head "a", width 1, bump 1; "bb AS y" gives "bb",
                    // width 2, bump 1; the common width is 3, so both lines get "AS" at column 3.
                    pending.Add((n, p, head, VisualWidth(head, tabSize),
                        head.Length < p ? 1 : 0)); // keep at least one space where there was one
                }
                // A token on a single line has nothing to line up with; this is also what ends the
                // everyOccurrence loop.
                if (pending.Count < 2)
                    break;

                int width = 0;
                foreach (var item in pending)
                    width = Math.Max(width, item.HeadWidth + item.Bump);
                // With tabs the column is rounded up to a tab stop, for example width 5 with
                // tabSize 4 becomes 8, so the padding tabs land exactly on it.
                if (useTabs && width % tabSize != 0)
                    width = (width / tabSize + 1) * tabSize;

                foreach (var item in pending)
                {
                    string gap = Pad(item.HeadWidth, width, useTabs, tabSize);
                    string line = item.Head + gap + lines[item.Line].Substring(item.Pos);
                    if (line != lines[item.Line])
                    {
                        lines[item.Line] = line;
                        changed[item.Line] = true;
                    }
                    // resume past the aligned token; never re-match it
                    column[item.Line] = item.Head.Length + gap.Length + matcher.Length;
                }
            } while (everyOccurrence);

            // Each line is written back with its own original ending, so mixed CRLF and LF input
            // is kept as it was.
            var sb = new StringBuilder(text.Length + 64);
            for (int n = 0; n < lines.Count; n++)
            {
                sb.Append(lines[n]).Append(endings[n]);
                if (changed[n])
                    result.LinesAligned++;
            }
            result.Text = sb.ToString();
            result.Changed = result.LinesAligned > 0;
            return result;
        }

        /// <summary>
        /// Rescans from the start of the line with its recorded entry state on each call, so quote
        /// and parenthesis tracking stay correct for any starting offset.
        /// </summary>
        private static int FindNext(string line, LexState start, Matcher matcher, int from)
        {
            while (true)
            {
                Scan(line, start, matcher, from, out int hit);
                if (hit < 0)
                    return -1;
                string head = line.Substring(0, hit);
                // A token with only whitespace before it, such as a leading comma, is never
                // aligned.
                if (!string.IsNullOrWhiteSpace(head))
                    return hit;
                // nothing before the token: step over it and look further down the line
                from = hit + matcher.Length;
            }
        }

        /// <summary>
        /// Walks one line and reports the first usable match at or after <paramref name="from"/>,
        /// carrying lexer state in and out across lines.
        /// </summary>
        private static LexState Scan(string line, LexState state, Matcher matcher, int from, out int found)
        {
            found = -1;
            // Parenthesis depth restarts at 0 on every line, so a parenthesis opened on an earlier
            // line doesn't count; surplus ')' drive it negative, which still counts as outside.
            int depth = 0;
            int i = 0;
            while (i < line.Length)
            {
                char c = line[i];
                char next = i + 1 < line.Length ? line[i + 1] : '\0';

                switch (state.Mode)
                {
                    case Mode.BlockComment:
                        if (c == '/' && next == '*')
                        {
                            state.CommentDepth++;
                            i += 2;
                        }
                        else if (c == '*' && next == '/')
                        {
                            if (--state.CommentDepth == 0)
                                state.Mode = Mode.Code;
                            i += 2;
                        }
                        else i++;
                        continue;

                    case Mode.SingleQuote:
                        i += CloseQuote(c, next, '\'', ref state);
                        continue;

                    case Mode.DoubleQuote:
                        i += CloseQuote(c, next, '"', ref state);
                        continue;

                    case Mode.Bracket:
                        i += CloseQuote(c, next, ']', ref state);
                        continue;
                }

                // code
                if (c == '-' && next == '-')
                {
                    // A "--" token matches only where a line comment begins; MatchesAt always
                    // refuses it.
                    if (matcher.IsLineComment && i >= from)
                        found = i;
                    return state; // nothing past a comment is code
                }
                if (c == '/' && next == '*')
                {
                    state.Mode = Mode.BlockComment;
                    state.CommentDepth = 1;
                    i += 2;
                    continue;
                }
                if (c == '\'') { state.Mode = Mode.SingleQuote; i++; continue; }
                if (c == '"') { state.Mode = Mode.DoubleQuote; i++; continue; }
                if (c == '[') { state.Mode = Mode.Bracket; i++; continue; }

                // Outside parentheses only, unless the matcher allows nesting; the check comes
                // before the depth update, so a token at "(" is tested at the outer level.
                if (found < 0 && i >= from && (depth <= 0 || matcher.InsideParentheses)
                    && matcher.MatchesAt(line, i))
                {
                    found = i;
                    return state;
                }

                if (c == '(') depth++;
                else if (c == ')') depth--;
                i++;
            }
            return state;
        }

        /// <summary>
        /// Returns how many characters to consume: a doubled closer is an escape, so 'it''s' and
        /// [a]]b] stay quoted until their single closer.
        /// </summary>
        private static int CloseQuote(char c, char next, char close, ref LexState state)
        {
            if (c != close)
                return 1;
            if (next == close)
                return 2; // escaped quote
            state.Mode = Mode.Code;
            return 1;
        }

        /// <summary>
        /// A tab advances to the next multiple of tabSize: "ab\t" has width 4 and "abcd\t" width 8
        /// with tabSize 4.
        /// </summary>
        private static int VisualWidth(string s, int tabSize)
        {
            int width = 0;
            foreach (char c in s)
                width = c == '\t' ? (width / tabSize + 1) * tabSize : width + 1;
            return width;
        }

        /// <summary>
        /// With tabs, each tab jumps to the next stop until the target is reached; from 5 to 8 with
        /// tabSize 4 emits one tab.
        /// </summary>
        private static string Pad(int from, int to, bool useTabs, int tabSize)
        {
            if (!useTabs)
                return new string(' ', Math.Max(0, to - from));
            var sb = new StringBuilder();
            for (int at = from; at < to; at = (at / tabSize + 1) * tabSize)
                sb.Append('\t');
            return sb.ToString();
        }

        /// <summary>
        /// "\r\n", "\r" and "\n" each count as one ending. The last line always gets an empty
        /// ending, so "a\n" yields lines "a" and "" and both lists have the same count.
        /// </summary>
        private static (List<string> Lines, List<string> Endings) SplitLines(string text)
        {
            var lines = new List<string>();
            var endings = new List<string>();
            int start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] != '\r' && text[i] != '\n')
                    continue;
                int len = text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n' ? 2 : 1;
                lines.Add(text.Substring(start, i - start));
                endings.Add(text.Substring(i, len));
                i += len - 1;
                start = i + 1;
            }
            lines.Add(text.Substring(start));
            endings.Add("");
            return (lines, endings);
        }

        /// <summary>
        /// Decides whether the token, compared case-insensitively, stands alone at a position,
        /// using word and operator boundaries taken from its first and last characters.
        /// </summary>
        private sealed class Matcher
        {
            private readonly string _token;
            private readonly bool _wordStart, _wordEnd;
            private readonly bool _operatorStart, _operatorEnd;

            public Matcher(string token, bool insideParentheses)
            {
                _token = token;
                InsideParentheses = insideParentheses;
                IsLineComment = token == "--";
                _wordStart = IsWordChar(token[0]);
                _wordEnd = IsWordChar(token[token.Length - 1]);
                _operatorStart = OperatorChars.IndexOf(token[0]) >= 0;
                _operatorEnd = OperatorChars.IndexOf(token[token.Length - 1]) >= 0;
            }

            public bool IsLineComment { get; }
            public bool InsideParentheses { get; }
            public int Length => _token.Length;

            public bool MatchesAt(string line, int i)
            {
                if (IsLineComment || i + _token.Length > line.Length)
                    return false;
                if (string.Compare(line, i, _token, 0, _token.Length, StringComparison.OrdinalIgnoreCase) != 0)
                    return false;

                // The start and end of the line count as spaces, so a token there is bounded.
                char before = i > 0 ? line[i - 1] : ' ';
                char after = i + _token.Length < line.Length ? line[i + _token.Length] : ' ';

                // keep "AS" from matching inside "CAST(" or a name
                if (_wordStart && IsWordChar(before))
                    return false;
                if (_wordEnd && IsWordChar(after))
                    return false;
                // "<" must not steal "<=" or "<>"
                if (_operatorStart && OperatorChars.IndexOf(before) >= 0)
                    return false;
                // An operator token followed by '=', '<' or '>' is part of a longer operator, so
                // "<" doesn't match in "a <= b".
                if (_operatorEnd && "=<>".IndexOf(after) >= 0)
                    return false;
                return true;
            }

            private static bool IsWordChar(char c) =>
                char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#' || c == '$';
        }

        /// <summary>
        /// A struct, so each entry stored in states is an independent snapshot of the lexer state.
        /// </summary>
        private struct LexState
        {
            public Mode Mode;
            public int CommentDepth;
        }

        private enum Mode { Code, BlockComment, SingleQuote, DoubleQuote, Bracket }
    }
}
