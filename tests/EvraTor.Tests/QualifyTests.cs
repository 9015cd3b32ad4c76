/*
 * Tests column qualification and star and list expansion against a fixed two-table catalog.
 * Columns maps a table name, ignoring case, to its columns, and returns null for any table outside
 * the catalog. ColumnQualifier.Qualify, ExpandStar and PickIntoList all take that lookup.
 * SqlContextAnalyzer, ColumnListSlot and LocalTableScanner decide what the caret is on and which
 * temp tables the document declares.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvraTor.IntelliSense;
using EvraTor.Qualify;
using Xunit;

namespace EvraTor.Tests
{
    public class QualifyTests
    {
        /// <summary>
        /// CustomerId and Note are in both tables, which gives the ambiguous cases.
        /// </summary>
        private static readonly Dictionary<string, string[]> Tables = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["Orders"] = new[] { "OrderId", "CustomerId", "Total", "Note" },
            ["Customers"] = new[] { "CustomerId", "Name", "Note" },
        };

        private static IReadOnlyCollection<string> Columns(QualifierTableName name) =>
            Tables.TryGetValue(name.Name, out var columns) ? columns : null;

        [Fact]
        public void QualifyColumns_prefixes_bare_columns_and_leaves_ambiguous_ones()
        {
            var result = ColumnQualifier.Qualify(
                "SELECT Name, Total, Note FROM Orders o JOIN Customers c ON o.CustomerId = c.CustomerId", Columns);

            Assert.True(result.Success, result.ErrorMessage);
            // Name and Total each belong to one table and get its alias. Note is in both and stays
            // bare, so ColumnsLeft is 1.
            Assert.Equal("SELECT c.Name, o.Total, Note FROM Orders o JOIN Customers c ON o.CustomerId = c.CustomerId", result.Sql);
            Assert.Equal(1, result.ColumnsLeft);
        }

        [Fact]
        public void Tab_after_star_expands_it_into_the_tables_columns()
        {
            const string sql = "SELECT * FROM Orders o";
            // The caret sits just after the star, where Tab is pressed.
            int caret = sql.IndexOf('*') + 1;

            var analysis = SqlContextAnalyzer.Analyze(sql, caret);
            var result = ColumnQualifier.ExpandStar(sql, caret, Columns, new StarListLayout());

            Assert.Equal(SqlContextAnalyzer.CompletionType.StarExpansion, analysis.Type);
            // 1 covers the bare star; with an alias the length also covers the alias and dot, as
            // the next test shows with 3.
            Assert.Equal(1, analysis.StarReplaceLength);
            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal("SELECT o.OrderId, o.CustomerId, o.Total, o.Note FROM Orders o", result.Sql);
        }

        [Fact]
        public void Tab_after_alias_star_expands_a_temp_table_the_document_declares()
        {
            const string doc = "CREATE TABLE #t (id int IDENTITY, amount money)\nGO\nSELECT t.* FROM #t t JOIN Orders o ON 1 = 1";
            int caret = doc.IndexOf(".*") + 2;
            var local = LocalTableScanner.Scan(doc);
            // The batch holding the caret starts after GO, so the text and caret are shifted by
            // its start before ExpandStar.
            var (start, length) = SqlContextAnalyzer.GetBatchSpan(doc, caret);

            var analysis = SqlContextAnalyzer.Analyze(doc, caret);
            // Temp names resolve to the columns the document's CREATE TABLE declares, and other
            // names to the fixed catalog.
            var result = ColumnQualifier.ExpandStar(doc.Substring(start, length), caret - start,
                name => LocalTableScanner.IsLocalName(name.Name)
                    ? LocalTableScanner.Find(local, name.Name)?.Columns.Select(c => c.ColumnName).ToList()
                    : Columns(name),
                new StarListLayout());

            Assert.Equal(3, analysis.StarReplaceLength);
            Assert.True(result.Success, result.ErrorMessage);
            // Only t's columns expand, the IDENTITY column included; Orders contributes nothing.
            Assert.Equal("SELECT t.id, t.amount FROM #t t JOIN Orders o ON 1 = 1", result.Sql);
        }

        [Fact]
        public void ShiftTab_in_group_by_puts_the_picked_columns_at_the_caret()
        {
            const string sql = "SELECT CustomerId, COUNT(*) FROM Orders GROUP BY ";
            // A caret at the end, after GROUP BY, is a query column-list slot.
            var slot = ColumnListSlot.Find(sql, sql.Length);

            var result = ColumnQualifier.PickIntoList(sql, sql.Length, Columns, new StarListLayout(),
                offered => offered.Where(c => c.Column == "CustomerId").ToList());

            Assert.Equal(ColumnListKind.QueryList, slot.Kind);
            Assert.True(result.Success, result.ErrorMessage);
            // Orders had no alias, so o is added and the picked column is qualified with it, while
            // the select list stays as written.
            Assert.Equal("SELECT CustomerId, COUNT(*) FROM Orders o GROUP BY o.CustomerId", result.Sql);
        }

        [Fact]
        public void ShiftTab_in_an_insert_column_list_offers_only_settable_columns_not_yet_listed()
        {
            const string doc = "CREATE TABLE #t (id int IDENTITY, a int, b int, c AS a + b, v rowversion)\nINSERT INTO #t (a, ";
            var slot = ColumnListSlot.Find(doc, doc.Length);
            var table = LocalTableScanner.Find(LocalTableScanner.Scan(doc), slot.Target.Name);

            // IsSettable leaves out the IDENTITY, computed and rowversion columns, and a is
            // already listed, so only b remains.
            var offered = table.Columns.Where(c => UpdateTemplateBuilder.IsSettable(c) && !slot.Listed.Contains(c.ColumnName))
                .Select(c => c.ColumnName);

            Assert.Equal(ColumnListKind.InsertColumns, slot.Kind);
            Assert.Equal(new[] { "a" }, slot.Listed);
            Assert.Equal(new[] { "b" }, offered);
        }

        [Fact]
        public void Qualify_and_expand_refuse_what_they_cannot_place()
        {
            var broken = ColumnQualifier.Qualify("SELECT a FROM", Columns);
            var unknown = ColumnQualifier.ExpandStar("SELECT * FROM Missing", 8, Columns, new StarListLayout());
            // A picker returning null counts as cancelled: Cancelled is set and Success is false.
            var cancelled = ColumnQualifier.ExpandStar("SELECT * FROM Orders", 8, Columns, new StarListLayout(), _ => null);

            Assert.False(broken.Success);
            Assert.StartsWith("the SQL does not parse", broken.ErrorMessage);
            Assert.False(unknown.Success);
            Assert.True(cancelled.Cancelled);
            Assert.False(cancelled.Success);
        }

        [Fact]
        public void A_star_that_multiplies_is_not_expanded_and_aliases_avoid_reserved_words()
        {
            // A star after an operand or directly inside COUNT( is not offered for expansion.
            Assert.Equal(SqlContextAnalyzer.CompletionType.None, SqlContextAnalyzer.Analyze("SELECT a *", 10).Type);
            Assert.Equal(SqlContextAnalyzer.CompletionType.None, SqlContextAnalyzer.Analyze("SELECT COUNT(*", 14).Type);
            // Aliases take the capitalised initials. Orders gets o1 because o is taken, ItemSales
            // gets is1 rather than the keyword is, and order is quoted.
            Assert.Equal("od", JoinClauseBuilder.MakeAlias("OrderDetails", new HashSet<string>()));
            Assert.Equal("o1", JoinClauseBuilder.MakeAlias("Orders", new HashSet<string> { "o" }));
            Assert.Equal("is1", JoinClauseBuilder.MakeAlias("ItemSales", new HashSet<string>()));
            Assert.Equal("[order]", SqlIdentifierQuoting.QuoteIfNeeded("order"));
        }
    }
}
