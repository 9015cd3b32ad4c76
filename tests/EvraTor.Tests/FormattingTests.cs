/*
 * Exercises the formatting commands through their entry points. SelectionFormatter handles the
 * statement at the caret or a range, PresetFormatter applies the single rules ticked in a
 * FormatPreset, SqlFormatterService does a full format, and CurrentStatementFinder serves
 * execute-current-statement. Results are checked on exact text, start and end offsets, and error
 * messages. CRLF is normalised to LF where the formatter's line endings would otherwise matter.
 */
using EvraTor.Execution;
using EvraTor.Formatting;
using Xunit;

namespace EvraTor.Tests
{
    public class FormattingTests
    {
        /// <summary>
        /// Applies the preset to the whole text, so only Replacement needs comparing.
        /// </summary>
        private static SelectionFormatResult Apply(string text, FormatPreset preset) =>
            PresetFormatter.Format(text, 0, text.Length, preset, new FormatterOptions());

        [Fact]
        public void FormatSelection_formats_only_the_statement_the_caret_is_in_and_keeps_its_indent()
        {
            const string doc = "select a from t\n  select b, c from u where b = 1 and c = 2";
            // A zero-width selection inside the second statement picks that statement alone, from
            // "select b" to the end.
            int caret = doc.IndexOf("from u");

            var result = SelectionFormatter.Format(doc, caret, caret, new FormatterOptions());

            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal(doc.IndexOf("select b"), result.Start);
            Assert.Equal(doc.Length, result.End);
            // Continuation lines keep the two-space indent the statement started with.
            Assert.StartsWith("SELECT b,\n  ", result.Replacement.Replace("\r\n", "\n"));
            Assert.Contains("\n  WHERE b = 1\n  ", result.Replacement.Replace("\r\n", "\n"));

            const string two = "select id from dbo.t group by id;\r\nwith c as (select 1 as a) select a from c;";
            // With everything selected, each statement is formatted on its own, and the semicolon
            // and line break between them are kept.
            var both = SelectionFormatter.Format(two, 0, two.Length, new FormatterOptions());
            Assert.Contains("GROUP BY id;\r\nWITH", both.Replacement);
            Assert.EndsWith("FROM c;", both.Replacement);

            const string proc = "create procedure dbo.p as\r\nbegin\r\n  -- close what is old\r\n  update dbo.t set v = 1;\r\n"
                + "  /* then report */\r\n  select id from dbo.t;\r\nend";
            var body = SelectionFormatter.Format(proc, 0, proc.Length, new FormatterOptions()).Replacement.Replace("\r\n", "\n");
            Assert.StartsWith("CREATE PROCEDURE", body);
            // Comments in a BEGIN...END body stay on their own indented lines between the
            // statements they sat between.
            Assert.Matches("BEGIN\n +-- close what is old\n +UPDATE dbo.t\n.*\n +/\\* then report \\*/\n +SELECT id", body);
        }

        [Fact]
        public void FormatPreset_applies_keyword_case_and_semicolons_to_the_selected_lines()
        {
            const string doc = "select 1\nselect name from sys.objects\nselect 3";
            var preset = new FormatPreset { Name = "p", KeywordCase = CasingOption.Upper, AddSemicolons = true };
            // The selection covers only "name", but the whole line is replaced, ending before its
            // line break.
            int start = doc.IndexOf("name");

            var result = PresetFormatter.Format(doc, start, start + 4, preset, new FormatterOptions());

            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal((doc.IndexOf("select name"), doc.IndexOf("\nselect 3")), (result.Start, result.End));
            Assert.Equal("SELECT name FROM sys.objects;", result.Replacement);
        }

        [Fact]
        public void UppercaseKeywords_leaves_strings_comments_and_names_alone()
        {
            var result = Apply("select 'select' as x -- select\nfrom t", new FormatPreset { KeywordCase = CasingOption.Upper });

            // Keywords inside the string and the comment stay lower case.
            Assert.Equal("SELECT 'select' AS x -- select\nFROM t", result.Replacement);
        }

        [Fact]
        public void RemoveBrackets_keeps_reserved_and_irregular_names()
        {
            var result = Apply("select [name], [order], [my col] from [dbo].[t]", new FormatPreset { RemoveBrackets = true });

            // Brackets are removed only where the name does not need them: order is reserved and
            // "my col" has a space.
            Assert.Equal("select name, [order], [my col] from dbo.t", result.Replacement);
        }

        [Fact]
        public void ShortJoinKeywords_drops_outer_but_keeps_the_space_before_join()
        {
            var result = Apply("select * from a left outer join b on a.id = b.id", new FormatPreset { ShortJoinKeywords = true });

            Assert.Equal("select * from a left join b on a.id = b.id", result.Replacement);
        }

        [Fact]
        public void InsertSemicolons_ends_each_statement_once_inside_if_begin_end()
        {
            var result = Apply("if 1 = 1\nbegin\n  select 1\n  print 'x'\nend", new FormatPreset { AddSemicolons = true });

            // Semicolons go after select 1 and print only, not after if, begin or end.
            Assert.Equal("if 1 = 1\nbegin\n  select 1;\n  print 'x';\nend", result.Replacement);
        }

        [Fact]
        public void Formatting_reports_a_script_that_does_not_parse_and_an_empty_preset()
        {
            // A full format reports where parsing failed. A preset with no rules ticked fails with
            // a fixed message rather than returning the text unchanged.
            var full = Apply("select from where", new FormatPreset { FullFormat = true });
            var empty = Apply("select 1", new FormatPreset());

            Assert.False(full.Success);
            Assert.Contains("line 1", full.ErrorMessage);
            Assert.False(empty.Success);
            Assert.Equal("no rules are ticked.", empty.ErrorMessage);
        }

        [Fact]
        public void FullFormat_keeps_comments_and_batch_separators()
        {
            var result = new SqlFormatterService(new FormatterOptions()).Format("-- first\nselect 1\ngo\nselect /* two */ 2");

            Assert.True(result.Success, result.ErrorMessage);
            // go keeps its original case while keywords are upper-cased. The inline comment stays
            // on the SELECT line, and the select list continues seven spaces in, the width of
            // "SELECT ".
            Assert.Equal(new[] { "-- first", "SELECT 1", "go", "SELECT /* two */", "       2" },
                result.FormattedSql.Replace("\r\n", "\n").Split('\n'));
        }

        [Fact]
        public void ExecuteCurrentStatement_finds_the_statement_around_the_caret_and_refuses_a_caret_between_statements()
        {
            const string doc = "select 1\n\nselect 2 from t\n\nselect 3";

            var found = CurrentStatementFinder.Find(doc, doc.IndexOf("2 from"));
            // One past the first newline puts the caret on the blank line between the two
            // statements.
            var between = CurrentStatementFinder.Find(doc, doc.IndexOf("\n\nselect 3") + 1);

            Assert.True(found.Success);
            Assert.Equal("select 2 from t", doc.Substring(found.Start, found.End - found.Start));
            Assert.False(between.Success);
            Assert.Equal("the caret is not in a statement.", between.ErrorMessage);
        }
    }
}
