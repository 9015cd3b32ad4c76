using System;
using System.Collections.Generic;
using System.Linq;

namespace EvraTor.Formatting
{
    /// <summary>A named recipe of rules, for one document or selection at a time.</summary>
    public sealed class FormatPreset
    {
        public string Name { get; set; } = "";

        public bool FullFormat { get; set; }
        public CasingOption KeywordCase { get; set; } = CasingOption.Unchanged;
        public CasingOption FunctionCase { get; set; } = CasingOption.Unchanged;
        public IndentConversion Indentation { get; set; }
        public bool RemoveBrackets { get; set; }
        public bool ShortJoinKeywords { get; set; }
        public bool AddSemicolons { get; set; }
        public bool TrimTrailingWhitespace { get; set; }

        /// <summary>No rule is ticked, so there is nothing to reformat.</summary>
        public bool IsEmpty =>
            !FullFormat && KeywordCase == CasingOption.Unchanged && FunctionCase == CasingOption.Unchanged
            && Indentation == IndentConversion.Unchanged && !RemoveBrackets && !ShortJoinKeywords
            && !AddSemicolons && !TrimTrailingWhitespace;

        public FormatPreset Clone() => (FormatPreset)MemberwiseClone();

        /// <summary>Two starting points for someone who has not chosen a rule yet - both editable.</summary>
        public static List<FormatPreset> Defaults() => new List<FormatPreset>
        {
            new FormatPreset { Name = "Casing only",   KeywordCase = CasingOption.Upper, FunctionCase = CasingOption.Upper },
            new FormatPreset { Name = "Full format", FullFormat = true },
        };
    }

    /// <summary>Reformats a document - or only a selection - according to a <see cref="FormatPreset"/>.</summary>
    /// <remarks>
    /// A full format goes through <see cref="SqlFormatterService"/> (or <see cref="SelectionFormatter"/> for a
    /// selection); the remaining rules are then applied to the resulting text.
    /// </remarks>
    public static class PresetFormatter
    {
        public static SelectionFormatResult Format(string document, int selectionStart,
                                                   int selectionEnd, FormatPreset preset,
                                                   FormatterOptions options)
        {
            if (string.IsNullOrEmpty(document)) return SelectionFormatResult.Fail("the script is empty.");
            if (preset == null || preset.IsEmpty)
                return SelectionFormatResult.Fail("no rules are ticked.");

            int start, end;
            string text;
            // Selection ends may come in either order; only their equality decides whether a
            // selection exists.
            bool selection = selectionEnd != selectionStart;

            var notes = new List<string>();
            if (preset.FullFormat)
            {
                if (selection)
                {
                    var r = SelectionFormatter.Format(document, selectionStart, selectionEnd, options);
                    if (!r.Success) return r;
                    (start, end, text) = (r.Start, r.End, r.Replacement);
                }
                else
                {
                    var r = new SqlFormatterService(options).Format(document);
                    if (!r.Success) return SelectionFormatResult.Fail(r.ErrorMessage);
                    (start, end, text) = (0, document.Length, r.FormattedSql);
                }
            }
            else if (selection)
            {
                // Without a full format, a selection is widened to whole lines so that line-based
                // rules, such as indentation, never see half a line.
                var (s0, e0) = WholeLines(document, Math.Min(selectionStart, selectionEnd),
                                          Math.Max(selectionStart, selectionEnd));
                (start, end, text) = (s0, e0, document.Substring(s0, e0 - s0));
            }
            else
            {
                (start, end, text) = (0, document.Length, document);
            }

            text = ApplyRules(text, preset, options, notes);
            return SelectionFormatResult.Ok(start, end, text,
                notes.Count == 0 ? null : string.Join(" ", notes));
        }

        // --- the rules -----------------------------------------------------

        /// <summary>Runs the chosen rules over one selection or document.</summary>
        /// <remarks>
        /// <list type="bullet">
        /// <item>KeywordCase    - a token rewrite of keywords only; identifiers are untouched.</item>
        /// <item>FunctionCase   - the built-in functions, through <see cref="PostProcessor"/>.</item>
        /// </list>
        /// The two are separate rules: ticking one does not move the other.
        /// </remarks>
        internal static string ApplyRules(string text, FormatPreset p, FormatterOptions options,
                                          List<string> notes)
        {
            // Token rules run first, on the text as written. Semicolons and whitespace come after,
            // so they see the final tokens.
            if (p.KeywordCase != CasingOption.Unchanged
                || p.RemoveBrackets || p.ShortJoinKeywords)
                text = ApplyTokenRules(text, p);

            if (p.FunctionCase != CasingOption.Unchanged)
                text = PostProcessor.ApplyBuiltInFunctionCase(text,
                    new FormatterOptions { BuiltInFunctionCase = p.FunctionCase });

            if (p.AddSemicolons) text = AddSemicolons(text, notes);
            if (p.Indentation != IndentConversion.Unchanged || p.TrimTrailingWhitespace)
                text = ApplyWhitespaceRules(text, p, Math.Max(1, options?.IndentSize ?? 4));
            return text;
        }

        // ---------- the token splice behind three of the rules ----------

        private static System.Collections.Generic.IList<Microsoft.SqlServer.TransactSql.ScriptDom.TSqlParserToken>
            Tokens(string text)
        {
            var parser = new Microsoft.SqlServer.TransactSql.ScriptDom.TSql170Parser(true);
            using (var sr = new System.IO.StringReader(text))
                return parser.GetTokenStream(sr, out _)
                    ?? new System.Collections.Generic.List<Microsoft.SqlServer.TransactSql.ScriptDom.TSqlParserToken>();
        }

        /// <summary>Casing of keywords, bracket removal and the JOIN rule - everything that is a splice of tokens.</summary>
        private static string ApplyTokenRules(string text, FormatPreset p)
        {
            var tokens = Tokens(text);

            // When the tokens' text does not add up to the script exactly, a splice would lose
            // text, so the rule stands down on that script rather than write a truncated one.
            var stream = string.Concat(tokens.Select(t => t.Text));
            // A rewrite is a concatenation of token texts, so any text the token stream drops or
            // alters would be lost; comparing the joined tokens with the input catches that and
            // returns the text unchanged.
            if (stream != text) return text;

            var sb = new System.Text.StringBuilder(text.Length);
            for (int i = 0; i < tokens.Count; i++)
            {
                var t = tokens[i];
                string piece = t.Text ?? "";
                int skipTo;

                if (p.ShortJoinKeywords && IsWord(piece, "OUTER")
                    && IsOuterJoinPosition(tokens, i, out skipTo))
                {
                    // skipTo points at the JOIN token, and the loop's i++ lands on it, so OUTER
                    // and the whitespace after it are dropped while the whitespace before OUTER
                    // stays. For example, "LEFT OUTER JOIN" becomes "LEFT JOIN".
                    i = skipTo - 1; // drop the OUTER and the whitespace after it
                    continue;
                }
                else if (p.RemoveBrackets && t.TokenType == Microsoft.SqlServer.TransactSql.ScriptDom
                                                .TSqlTokenType.QuotedIdentifier
                                          && piece.Length > 2 && piece[0] == '[')
                {
                    // Inside brackets a literal ] is written ]], so the pair is unescaped before
                    // the name is tested.
                    string inner = piece.Substring(1, piece.Length - 2).Replace("]]", "]");
                    // A name that is a reserved keyword keeps its brackets, because unquoting it
                    // would change how it parses.
                    if (PlainIdentifier.IsMatch(inner)
                        && !PostProcessor.ReservedKeywords.Contains(inner))
                        piece = inner;
                    // The bracket branch appends and continues itself, so a kept bracketed name
                    // never reaches keyword casing.
                    sb.Append(piece);
                    continue;
                }
                else if (p.KeywordCase != CasingOption.Unchanged && IsReservedKeyword(t)
                         // A built-in function name before "(", such as LEFT or CONVERT, is FunctionCase's.
                         && !(PostProcessor.BuiltInFunctions.Contains(piece) && i + 1 < tokens.Count
                              && tokens[i + 1].TokenType == Microsoft.SqlServer.TransactSql.ScriptDom.TSqlTokenType.LeftParenthesis))
                {
                    piece = p.KeywordCase == CasingOption.Upper
                        ? piece.ToUpperInvariant() : piece.ToLowerInvariant();
                }
                sb.Append(piece);
            }
            return sb.ToString();
        }

        private static bool IsReservedKeyword(
            Microsoft.SqlServer.TransactSql.ScriptDom.TSqlParserToken token)
        {
            // Identifiers are never recased. Every other all-letter or underscore token, including
            // built-in words, is treated as a keyword; this also rejects operators, numbers and
            // literals.
            if (token.TokenType == Microsoft.SqlServer.TransactSql.ScriptDom.TSqlTokenType.Identifier
                || string.IsNullOrEmpty(token.Text)) return false;
            // A keyword is made of letters and underscores only.
            foreach (var c in token.Text) if (!char.IsLetter(c) && c != '_') return false;
            return true;
        }

        private static bool IsOuterJoinPosition(
            System.Collections.Generic.IList<Microsoft.SqlServer.TransactSql.ScriptDom.TSqlParserToken> tokens,
            int i, out int skipTo)
        {
            skipTo = i + 1;
            int before = i - 1;
            while (before >= 0 && tokens[before].TokenType
                        == Microsoft.SqlServer.TransactSql.ScriptDom.TSqlTokenType.WhiteSpace) before--;
            // OUTER is only dropped directly after LEFT, RIGHT or FULL and before JOIN, with only
            // whitespace in between. Any other OUTER, such as in OUTER APPLY, stays.
            if (before < 0 || !(IsWord(tokens[before].Text, "LEFT") || IsWord(tokens[before].Text, "RIGHT")
                                || IsWord(tokens[before].Text, "FULL"))) return false;
            int after = i + 1;
            while (after < tokens.Count && tokens[after].TokenType
                       == Microsoft.SqlServer.TransactSql.ScriptDom.TSqlTokenType.WhiteSpace) after++;
            if (after >= tokens.Count || !IsWord(tokens[after].Text, "JOIN")) return false;
            skipTo = after;
            return true;
        }

        private static bool IsWord(string text, string word)
            => string.Equals(text, word, StringComparison.OrdinalIgnoreCase);

        /// <summary>Ends every statement that lacks one with a semicolon.</summary>
        private static string AddSemicolons(string text, List<string> notes)
        {
            var parser = new Microsoft.SqlServer.TransactSql.ScriptDom.TSql170Parser(true);
            Microsoft.SqlServer.TransactSql.ScriptDom.TSqlFragment fragment;
            using (var sr = new System.IO.StringReader(text))
            {
                fragment = parser.Parse(sr, out var errors);
                if (errors != null && errors.Count > 0) fragment = null;
            }
            if (fragment == null)
            {
                notes.Add("Semicolons were not added: the text does not parse.");
                return text;
            }

            // Every statement's end, with the containers skipped: a BEGIN ... END is itself a
            // statement, so without the skip its END would get a second semicolon - an END;;.
            var collector = new StatementEnds();
            fragment.Accept(collector);

            var sb = new System.Text.StringBuilder(text);
            // Inserting from the last offset to the first keeps the earlier offsets valid, because
            // each insert shifts only the text after it.
            foreach (int end in collector.Ends.OrderByDescending(e => e))
            {
                // Offsets come from parsing the same text, so an end outside 1..Length is skipped
                // rather than indexed. An end already preceded by a semicolon needs nothing.
                if (end <= 0 || end > text.Length || text[end - 1] == ';') continue;
                // An end followed by a semicolon after only spaces and tabs is already punctuated.
                int after = end;
                while (after < text.Length && (text[after] == ' ' || text[after] == '\t')) after++;
                if (after < text.Length && text[after] == ';') continue;
                sb.Insert(end, ';');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Indentation and trailing whitespace, in one pass - lines inside a multi-line string or
        /// comment are left alone.
        /// </summary>
        private static string ApplyWhitespaceRules(string text, FormatPreset p, int indentSize)
        {
            // Whitespace and rows inside a string or a comment are the data's, not the layout's.
            var spans = Tokens(text)
                .Where(t => t.Text != null && t.Text.IndexOf('\n') >= 0
                            && t.TokenType != Microsoft.SqlServer.TransactSql.ScriptDom.TSqlTokenType.WhiteSpace)
                .Select(t => (From: t.Offset, To: t.Offset + t.Text.Length))
                .ToList();
            // The comparison is strict on both sides. A line that starts exactly at a token's
            // first character, or ends exactly at its last, counts as outside the token; only the
            // positions strictly within it are protected.
            bool Inside(int pos) => spans.Any(s => s.From < pos && pos < s.To);

            var sb = new System.Text.StringBuilder(text.Length);
            int start = 0;
            // The condition is <= so that the empty line after a trailing newline is still
            // visited. The loop ends through the nl < 0 break.
            while (start <= text.Length)
            {
                int nl = text.IndexOf('\n', start);
                // A CRLF ending is split so the line excludes the CR. The CR and LF are copied
                // back verbatim after the line, so line endings never change.
                int endOfLine = nl < 0 ? text.Length
                    : (nl > start && text[nl - 1] == '\r' ? nl - 1 : nl);
                string line = text.Substring(start, endOfLine - start);

                if (p.Indentation != IndentConversion.Unchanged && !Inside(start))
                    line = ConvertIndent(line, p.Indentation, indentSize);
                if (p.TrimTrailingWhitespace && !Inside(endOfLine))
                    line = line.TrimEnd(' ', '\t');
                sb.Append(line);

                if (nl < 0) break;
                sb.Append(text, endOfLine, nl + 1 - endOfLine);
                start = nl + 1;
            }
            return sb.ToString();
        }

        private static string ConvertIndent(string line, IndentConversion to, int size)
        {
            int i = 0, width = 0;
            while (i < line.Length && (line[i] == ' ' || line[i] == '\t'))
            {
                // A tab advances to the next multiple of size. For example, with size 4, "  \t"
                // has width 4 and "\t  " has width 6.
                width = line[i] == '\t' ? (width / size + 1) * size : width + 1;
                i++;
            }
            // A blank line, made of whitespace only, keeps its whitespace here. Trimming is left
            // to the trailing-whitespace rule.
            if (i == 0 || i == line.Length) return line; // no indentation, or a blank line
            // For tabs, the width is split into whole tabs plus leftover spaces. For example,
            // width 6 with size 4 becomes one tab and two spaces.
            string indent = to == IndentConversion.Tabs
                ? new string('\t', width / size) + new string(' ', width % size)
                : new string(' ', width);
            return indent + line.Substring(i);
        }

        /// <summary>
        /// Whole lines around a selection - out to the line start, and to the line end unless the
        /// selection already ends right after a newline (a caret at a line's start is the
        /// everyday case, and it must not reach into the line above).
        /// </summary>
        private static (int start, int end) WholeLines(string document, int start, int end)
        {
            // LastIndexOf returns -1 when no newline is found, so +1 gives offset 0 for the first
            // line.
            int lineStart = start == 0 ? 0 : document.LastIndexOf('\n', start - 1) + 1;
            // A selection ending just after a newline stops there instead of taking in the next
            // line.
            if (end > start && document[end - 1] == '\n')
                return (lineStart, end);
            int nl = document.IndexOf('\n', end);
            // The end stops before a CR that precedes the LF, so the line's ending stays outside
            // the span.
            return (lineStart,
                    nl < 0 ? document.Length : (nl > 0 && document[nl - 1] == '\r' ? nl - 1 : nl));
        }

        /// <summary>Every statement's end offset, with container statements such as BEGIN ... END skipped.</summary>
        private sealed class StatementEnds : Microsoft.SqlServer.TransactSql.ScriptDom.TSqlFragmentVisitor
        {
            public HashSet<int> Ends { get; } = new HashSet<int>();
            public override void Visit(Microsoft.SqlServer.TransactSql.ScriptDom.TSqlStatement node)
            {
                // Container statements end where their last inner statement ends, or at an END, so
                // they contribute no end of their own. Their inner statements are still visited
                // and punctuated.
                if (node is Microsoft.SqlServer.TransactSql.ScriptDom.BeginEndBlockStatement
                    || node is Microsoft.SqlServer.TransactSql.ScriptDom.IfStatement
                    || node is Microsoft.SqlServer.TransactSql.ScriptDom.WhileStatement
                    || node is Microsoft.SqlServer.TransactSql.ScriptDom.TryCatchStatement
                    || node is Microsoft.SqlServer.TransactSql.ScriptDom.ProcedureStatementBodyBase
                    || node is Microsoft.SqlServer.TransactSql.ScriptDom.TriggerStatementBody
                    || node is Microsoft.SqlServer.TransactSql.ScriptDom.CreateViewStatement
                    || node is Microsoft.SqlServer.TransactSql.ScriptDom.AlterViewStatement
                    || node is Microsoft.SqlServer.TransactSql.ScriptDom.CreateOrAlterViewStatement
                    || node is Microsoft.SqlServer.TransactSql.ScriptDom.LabelStatement) return;
                if (node.StartOffset >= 0 && node.FragmentLength > 0)
                    Ends.Add(node.StartOffset + node.FragmentLength);
            }
        }

        /// <summary>
        /// A plain identifier - letters, digits, underscores, no leading digit, no dot. A bracketed
        /// name that is not one of these, such as [My Table] or [schema.table], keeps its brackets.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex PlainIdentifier
            = new System.Text.RegularExpressions.Regex(@"^[A-Za-z_][A-Za-z0-9_]*$",
                                                      System.Text.RegularExpressions.RegexOptions.Compiled);
    }

    /// <summary>The outcome of formatting a selection.</summary>
    public sealed class SelectionFormatResult
    {
        public bool Success { get; private set; }
        public string ErrorMessage { get; private set; }

        /// <summary>The span that is rewritten - whole statements, so it may reach beyond the selection.</summary>
        public int Start { get; private set; }
        public int End { get; private set; }
        public string Replacement { get; private set; }

        /// <summary>An extra remark about the formatting, when there is one - null otherwise.</summary>
        public string Note { get; private set; }

        internal static SelectionFormatResult Fail(string message)
            => new SelectionFormatResult { ErrorMessage = message };
        internal static SelectionFormatResult Ok(int start, int end, string replacement, string note = null)
            => new SelectionFormatResult { Success = true, Start = start, End = end, Replacement = replacement, Note = note };
    }

    /// <summary>
    /// Reformats a selection, or the statement the caret is in, through <see cref="SqlFormatterService"/>.
    /// </summary>
    /// <remarks>
    /// Formatting is per-statement: the chain of statements around the selection is tried from the
    /// innermost outwards until one formats. The text is returned rather than written.
    /// </remarks>
    public static class SelectionFormatter
        {
        /// <summary>
        /// Formats <paramref name="selectionStart"/>..<paramref name="selectionEnd"/>, or the statement the
        /// caret is in when there is no selection. The first candidate span that formats wins; when the
        /// document does not parse, the lines the selection covers are tried instead.
        /// </summary>
        public static SelectionFormatResult Format(string document, int selectionStart, int selectionEnd,
                                                   FormatterOptions options)
        {
            if (string.IsNullOrEmpty(document)) return SelectionFormatResult.Fail("the script is empty.");

            selectionStart = Clamp(selectionStart, document.Length);
            selectionEnd = Clamp(selectionEnd, document.Length);
            // Offsets are clamped to 0..Length and then ordered, so reversed or out-of-range
            // selections from the editor are accepted.
            if (selectionEnd < selectionStart) { var t = selectionEnd; selectionEnd = selectionStart; selectionStart = t; }

            var service = new SqlFormatterService(options);
            var statements = ParseStatements(document);
            var candidates = statements == null
                ? WholeLines(document, selectionStart, selectionEnd)
                : Candidates(document, statements, selectionStart, selectionEnd);

            string lastError = null;
            foreach (var (start, end) in candidates)
            {
                var r = service.Format(document.Substring(start, end - start));
                if (!r.Success)
                {
                    // The first failure's message is kept, since the innermost candidate's error
                    // is the most specific one.
                    lastError = lastError ?? r.ErrorMessage;
                    continue;
                }
                return SelectionFormatResult.Ok(start, end,
                    Reindent(r.FormattedSql, LineIndent(document, start), NewLine(document)));
            }
            return SelectionFormatResult.Fail(lastError
                ?? (selectionStart == selectionEnd
                    ? "put the caret in a statement, or select the statements to format."
                    : "the selection holds no statement to format."));
        }

        // ----- statements --------------------------------------------------

        private readonly struct Span
        {
            public Span(int start, int end) { Start = start; End = end; }
            public int Start { get; }
            public int End { get; }
            public bool Contains(int pos) => Start <= pos && pos < End;
        }

        /// <summary>Every statement in the document, nested ones included.</summary>
        private sealed class StatementCollector : Microsoft.SqlServer.TransactSql.ScriptDom.TSqlFragmentVisitor
        {
            public List<Span> Spans { get; } = new List<Span>();
            public override void Visit(Microsoft.SqlServer.TransactSql.ScriptDom.TSqlStatement node)
            {
                if (node.StartOffset >= 0 && node.FragmentLength > 0)
                    Spans.Add(new Span(node.StartOffset, node.StartOffset + node.FragmentLength));
            }
        }

        /// <returns>The statements in document order - outermost first.</returns>
        private static List<Span> ParseStatements(string document)
        {
            var parser = new Microsoft.SqlServer.TransactSql.ScriptDom.TSql170Parser(true);
            Microsoft.SqlServer.TransactSql.ScriptDom.TSqlFragment fragment;
            using (var sr = new System.IO.StringReader(document))
            {
                fragment = parser.Parse(sr, out var errors);
                if (errors != null && errors.Count > 0) fragment = null;
            }
            if (fragment == null) return null;
            var collector = new StatementCollector();
            fragment.Accept(collector);
            // Distinct removes duplicate spans. Sorting by start, then by longer end first, puts
            // an outer statement before an inner one that shares its start, so every chain runs
            // outermost first.
            return collector.Spans.Distinct().OrderBy(s => s.Start).ThenByDescending(s => s.End).ToList();
        }

        /// <summary>The statements around an offset, outermost first.</summary>
        private static List<Span> Chain(List<Span> statements, int pos) => statements.Where(s => s.Contains(pos)).ToList();

        /// <summary>
        /// What to try formatting, most specific first.
        ///
        /// With no selection that is the statement the caret is in, then each one around it - the chain.
        /// A caret outside every statement falls back to the position just before it.
        ///
        /// With a selection it is the statements the selection covers: the deepest statement shared by
        /// the chains at both ends of the selection, then each statement around it.
        /// </summary>
        private static IEnumerable<(int start, int end)>
            Candidates(string document, List<Span> statements, int selectionStart, int selectionEnd)
        {
            List<Span> first, last;
            if (selectionStart == selectionEnd)
            {
                // A caret outside every statement falls back to the chain it just left, so a caret
                // typed at the end of a statement formats it.
                first = Chain(statements, selectionStart);
                // A caret just past a statement's last character sits outside it, so the position
                // one to the left is tried.
                if (first.Count == 0 && selectionStart > 0) first = Chain(statements, selectionStart - 1);
                if (first.Count == 0) yield break;
                last = first;
            }
            else
            {
                int s = SkipForward(document, selectionStart, selectionEnd);
                int e = SkipBack(document, selectionStart, selectionEnd);
                // A selection made only of whitespace leaves nothing to format.
                if (s >= e) yield break;

                // Where the selection's ends are not inside a statement, the first statement starting
                // within it and the last one ending within it stand in for them.
                int? start = Chain(statements, s).Count > 0 ? s
                    : statements.Where(x => x.Start >= s && x.Start < e).Select(x => (int?)x.Start).FirstOrDefault();
                // e is exclusive, so e - 1 is the selection's last real character.
                int? end = Chain(statements, e - 1).Count > 0 ? e - 1
                    : statements.Where(x => x.End <= e && x.End > s).Select(x => (int?)(x.End - 1)).LastOrDefault();
                if (start == null || end == null || start > end) yield break;
                first = Chain(statements, start.Value);
                last = Chain(statements, end.Value);
            }

            // Both chains are outermost first; the first level where they differ spans from the one
            // end's statement to the other's, and each shared statement around it follows.
            int common = 0;
            while (common < first.Count && common < last.Count && first[common].Equals(last[common])) common++;
            // When the chains end at the same statement, no differing level exists and the shared
            // statements alone are yielded.
            if (common < first.Count && common < last.Count)
                yield return (first[common].Start, last[common].End);
            // Shared levels are yielded innermost first, so each failure widens the candidate by
            // one enclosing statement.
            for (int i = common - 1; i >= 0; i--) yield return (first[i].Start, first[i].End);
        }

        /// <summary>The lines the selection covers, when no statement can stand in for it.</summary>
        private static IEnumerable<(int, int)> WholeLines(string document, int selectionStart, int selectionEnd)
        {
            int start = document.LastIndexOf('\n', Math.Max(0, selectionStart - 1)) + 1;
            if (selectionStart == 0) start = 0;
            // An empty selection, or one not ending just after a newline, reaches out to the end
            // of its line.
            int end = (selectionEnd == selectionStart || selectionEnd > 0 && document[selectionEnd - 1] != '\n')
                ? IndexOfLineEnd(document, selectionEnd) : selectionEnd;
            // Leading and trailing whitespace of the range stays outside it.
            int from = SkipForward(document, start, end), to = SkipBack(document, start, end);
            if (from < to) yield return (from, to);
        }

        private static int IndexOfLineEnd(string document, int pos)
        {
            int nl = document.IndexOf('\n', pos);
            if (nl < 0) return document.Length;
            // The returned offset excludes the CR of a CRLF ending.
            return nl > 0 && document[nl - 1] == '\r' ? nl - 1 : nl;
        }

        private static int SkipForward(string text, int from, int to)
        {
            while (from < to && char.IsWhiteSpace(text[from])) from++;
            return from;
        }

        private static int SkipBack(string text, int from, int to)
        {
            while (to > from && char.IsWhiteSpace(text[to - 1])) to--;
            return to;
        }

        private static int Clamp(int value, int length) => Math.Max(0, Math.Min(length, value));

        private static string LineIndent(string document, int pos)
        {
            int lineStart = pos == 0 ? 0 : document.LastIndexOf('\n', pos - 1) + 1;
            int i = lineStart;
            while (i < document.Length && (document[i] == ' ' || document[i] == '\t')) i++;
            return document.Substring(lineStart, i - lineStart);
        }

        /// <summary>The line ending the document already uses - CRLF unless it uses bare LF only.</summary>
        private static string NewLine(string document)
            => document.Contains("\r\n") || !document.Contains("\n") ? "\r\n" : "\n";

        /// <summary>
        /// Re-bases the formatter's output onto its surroundings: continuation lines take the indent of
        /// the line the statement starts on, so a formatted statement lands where it sat.
        ///
        /// Rows inside multi-line literals and comments are not moved - a literal's rows are its
        /// data, and indenting them would change what it says.
        /// </summary>
        internal static string Reindent(string formatted, string indent, string newLine)
        {
            // All endings become LF, so the splitting below sees only LF. The chosen newline is
            // written back for every row.
            string text = formatted.Trim().Replace("\r\n", "\n").Replace('\r', '\n');
            var multiLine = MultiLineTokens(text);

            var sb = new System.Text.StringBuilder(text.Length + 256);
            int lineStart = 0;
            while (true)
            {
                int nl = text.IndexOf('\n', lineStart);
                string line = nl < 0 ? text.Substring(lineStart) : text.Substring(lineStart, nl - lineStart);

                if (lineStart > 0)
                {
                    sb.Append(newLine);
                    // A row inside a multi-line token is kept as it is.
                    bool insideString = multiLine.Any(t => t.Start < lineStart && lineStart < t.End);
                    // Blank lines get no indent, so no trailing whitespace is introduced.
                    if (!insideString && indent.Length > 0 && line.Trim().Length > 0)
                        sb.Append(indent);
                }
                sb.Append(line);
                if (nl < 0) break;
                lineStart = nl + 1;
            }
            return sb.ToString();
        }

        private static List<Span> MultiLineTokens(string text)
        {
            var result = new List<Span>();
            // Text on a single line has no rows to protect, so tokenizing is skipped.
            if (text.IndexOf('\n') < 0) return result;
            var parser = new Microsoft.SqlServer.TransactSql.ScriptDom.TSql170Parser(true);
            System.Collections.Generic.IList<Microsoft.SqlServer.TransactSql.ScriptDom.TSqlParserToken> tokens;
            using (var sr = new System.IO.StringReader(text))
                tokens = parser.GetTokenStream(sr, out _);
            if (tokens == null) return result;
            foreach (var t in tokens)
            {
                if (t.Text == null || t.Text.IndexOf('\n') < 0) continue;
                var type = t.TokenType;
                // Literals, quoted identifiers and block comments - what legitimately spans rows.
                if (type == Microsoft.SqlServer.TransactSql.ScriptDom.TSqlTokenType.AsciiStringOrQuotedIdentifier
                    || type == Microsoft.SqlServer.TransactSql.ScriptDom.TSqlTokenType.AsciiStringLiteral
                    || type == Microsoft.SqlServer.TransactSql.ScriptDom.TSqlTokenType.UnicodeStringLiteral
                    || type == Microsoft.SqlServer.TransactSql.ScriptDom.TSqlTokenType.QuotedIdentifier
                    || type == Microsoft.SqlServer.TransactSql.ScriptDom.TSqlTokenType.MultilineComment)
                    result.Add(new Span(t.Offset, t.Offset + t.Text.Length));
            }
            return result;
        }
    }
}
