using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace EvraTor.Formatting
{
    /// <summary>The outcome of formatting a script: the new text, or why it could not be formatted.</summary>
    public sealed class SqlFormatResult
    {
        public bool Success { get; private set; }
        public string ErrorMessage { get; private set; }
        public string FormattedSql { get; private set; }

        internal static SqlFormatResult Fail(string message) => new SqlFormatResult { ErrorMessage = message };
        internal static SqlFormatResult Ok(string sql) => new SqlFormatResult { Success = true, FormattedSql = sql };
    }

    /// <summary>
    /// The formatting engine: ScriptDom parses the script and its generator writes each statement
    /// anew under the options, with the comments inside it where they were and its own semicolon.
    /// Comments between statements are written on their own lines, and GO separators stay between
    /// the batches.
    /// </summary>
    public sealed class SqlFormatterService
    {
        private readonly FormatterOptions _options;

        public SqlFormatterService(FormatterOptions options)
        {
            _options = options ?? new FormatterOptions();
        }

        public SqlFormatResult Format(string sql)
        {
            if (string.IsNullOrWhiteSpace(sql))
                return SqlFormatResult.Fail("the script is empty.");

            TSqlFragment fragment;
            IList<ParseError> errors;
            using (var reader = new StringReader(sql))
                fragment = new TSql170Parser(true).Parse(reader, out errors);
            if (errors != null && errors.Count > 0)
                return SqlFormatResult.Fail($"line {errors[0].Line}, column {errors[0].Column}: {errors[0].Message}");

            var generator = new Sql170ScriptGenerator(GeneratorOptions());
            var tokens = fragment.ScriptTokenStream;
            var lines = new List<string>();
            int next = 0;
            foreach (var batch in ((TSqlScript)fragment).Batches)
            {
                foreach (var statement in batch.Statements)
                {
                    // The separators and comments before the statement; those inside it stay in place.
                    Trivia(tokens, next, statement.FirstTokenIndex, lines);
                    lines.Add(Generate(generator, statement, sql.Substring(statement.StartOffset, statement.FragmentLength),
                        tokens[statement.LastTokenIndex].TokenType == TSqlTokenType.Semicolon));
                    next = statement.LastTokenIndex + 1;
                }
            }
            Trivia(tokens, next, tokens.Count, lines);
            return SqlFormatResult.Ok(string.Join(Environment.NewLine, lines));
        }

        /// <summary>
        /// The generator keeps comments only when it writes a whole script, and then ends every
        /// statement with a semicolon: so the statement's own text is parsed as a script of its own,
        /// and only the semicolon the statement had is kept.
        /// </summary>
        private static string Generate(Sql170ScriptGenerator generator, TSqlStatement statement, string text, bool ownSemicolon)
        {
            TSqlFragment own;
            IList<ParseError> errors;
            using (var reader = new StringReader(text))
                own = new TSql170Parser(true).Parse(reader, out errors);
            generator.GenerateScript(errors.Count == 0 ? own : statement, out string result);
            result = result.Trim().TrimEnd(';');
            return ownSemicolon ? result + ";" : result;
        }

        /// <summary>Comments and GO separators in tokens [from, to), one line each.</summary>
        private static void Trivia(IList<TSqlParserToken> tokens, int from, int to, List<string> lines)
        {
            for (int i = Math.Max(0, from); i < to && i < tokens.Count; i++)
            {
                var t = tokens[i];
                if (t.TokenType == TSqlTokenType.SingleLineComment || t.TokenType == TSqlTokenType.MultilineComment)
                    lines.Add(t.Text.TrimEnd());
                else if (t.TokenType == TSqlTokenType.Go)
                    lines.Add(t.Text);
            }
        }

        private SqlScriptGeneratorOptions GeneratorOptions()
        {
            var o = _options;
            bool stacked = o.SelectColumnLayout != SelectColumnLayoutOption.SameLine;
            return new SqlScriptGeneratorOptions
            {
                PreserveComments = true,
                KeywordCasing = o.KeywordCase == CasingOption.Lower ? KeywordCasing.Lowercase : KeywordCasing.Uppercase,
                BuiltInFunctionCasing = o.BuiltInFunctionCase == CasingOption.Upper ? BuiltInFunctionCasing.Uppercase
                    : o.BuiltInFunctionCase == CasingOption.Lower ? BuiltInFunctionCasing.Lowercase
                    : BuiltInFunctionCasing.Preserve,
                IndentationMode = o.IndentStyle == IndentStyleOption.Tabs ? IndentationMode.Tabs : IndentationMode.Spaces,
                IndentationSize = Math.Max(1, o.IndentSize),
                MultilineSelectElementsList = stacked,
                NewLineBeforeSelectElementsList = o.SelectColumnLayout == SelectColumnLayoutOption.StackedFirstOnNewLine,
                AlignClauseBodies = o.SelectColumnLayout == SelectColumnLayoutOption.StackedAligned,
                MultilineWherePredicatesList = o.WhereConditionLayout == WhereConditionLayoutOption.NewLinePerCondition,
                NewLineBeforeJoinClause = o.JoinLayout == JoinLayoutOption.NewLine,
                CommaPlacement = o.CommaPosition == CommaPositionOption.LeadingComma ? CommaPlacement.Leading : CommaPlacement.Trailing,
                ColumnAliasStyle = o.AliasStyle == AliasStyleOption.AS ? ColumnAliasStyle.AsKeyword
                    : o.AliasStyle == AliasStyleOption.ColumnEquals ? ColumnAliasStyle.EqualsSign
                    : ColumnAliasStyle.Preserve,
                IdentifierBracketing = o.BracketQuoting == BracketQuotingOption.AddBrackets ? IdentifierBracketing.IncludeBrackets
                    : o.BracketQuoting == BracketQuotingOption.RemoveBrackets ? IdentifierBracketing.ExcludeBrackets
                    : IdentifierBracketing.Preserve,
            };
        }
    }
}
