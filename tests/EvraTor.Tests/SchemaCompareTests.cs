/*
 * Tests the schema-compare engine on scripts held in memory. ObjectExtractor turns each script
 * into a SchemaSet of named objects, SchemaComparer pairs two sets under CompareOptions, and
 * ChangeScripter writes a change script from the compared items and both sets. The shared Left and
 * Right sets differ in three ways: a column width, objects present on one side only, and a view
 * that differs only in case and spacing. This lets one pair serve several option tests. The window
 * tests cover the helpers around the engine: database-side text, history lists, file naming and
 * the line diff.
 */
using System.Collections.Generic;
using System.Linq;
using EvraTor.SchemaCompare;
using EvraTor.SchemaCompare.Engine;
using Xunit;

namespace EvraTor.Tests
{
    public class SchemaCompareTests
    {
        /// <summary>
        /// Wraps a script as the single file a.sql, whose batches become the objects of one source.
        /// </summary>
        private static SchemaSet Set(string script) =>
            ObjectExtractor.FromScripts(new[] { new KeyValuePair<string, string>("a.sql", script) });

        /// <summary>
        /// Left keeps Note at 50 characters and has GetOrders, which Right lacks.
        /// </summary>
        private static readonly SchemaSet Left = Set(
            "CREATE TABLE dbo.Orders (Id int NOT NULL, Note nvarchar(50) NULL, CONSTRAINT PK_Orders PRIMARY KEY (Id))\nGO\n" +
            "CREATE PROCEDURE dbo.GetOrders AS SELECT Id FROM dbo.Orders\nGO\n" +
            "CREATE VIEW dbo.Recent AS SELECT Id FROM dbo.Orders");

        /// <summary>
        /// Right narrows Note to 20, has no GetOrders, adds Gone, and retypes the view in lower
        /// case with extra spaces and line breaks.
        /// </summary>
        private static readonly SchemaSet Right = Set(
            "CREATE TABLE dbo.Orders (Id int NOT NULL, Note nvarchar(20) NULL, CONSTRAINT PK_Orders PRIMARY KEY (Id))\nGO\n" +
            "create view dbo.Recent\nas\n    select Id   from dbo.Orders\nGO\n" +
            "CREATE PROCEDURE dbo.Gone AS SELECT 1");

        private static CompareItem Item(List<CompareItem> items, string name) => items.Single(i => i.Name == name);

        [Fact]
        public void SchemaCompare_finds_the_differences_and_scripts_the_changes()
        {
            var options = new CompareOptions { IgnoreCase = true };
            var items = SchemaComparer.Compare(Left, Right, options);

            // With LeftToRight, the script brings the right side in line with the left. So Orders
            // is altered back to nvarchar(50), GetOrders is created, and with IncludeDrops set,
            // Gone is dropped.
            var script = ChangeScripter.Generate(items, Left, Right, options,
                new ScriptOptions { LeftToRight = true, IncludeDrops = true, UseTransaction = false, LeftName = "dev", RightName = "prod" });

            Assert.Equal(CompareStatus.Different, Item(items, "Orders").Status);
            Assert.Equal(CompareStatus.LeftOnly, Item(items, "GetOrders").Status);
            Assert.Equal(CompareStatus.RightOnly, Item(items, "Gone").Status);
            // With IgnoreCase on, a view that differs only in case and spacing counts as
            // identical.
            Assert.Equal(CompareStatus.Identical, Item(items, "Recent").Status);
            Assert.Contains("ALTER TABLE [dbo].[Orders] ALTER COLUMN Note NVARCHAR (50) NULL", script.Text);
            Assert.Contains("CREATE OR ALTER PROCEDURE dbo.GetOrders AS SELECT Id FROM dbo.Orders", script.Text);
            Assert.Contains("DROP PROCEDURE IF EXISTS [dbo].[Gone]", script.Text);
            // Each of the three kinds of change is counted once.
            Assert.Equal((1, 1, 1), (script.Created, script.Altered, script.Dropped));

            // A REVIEW quotes the source's definition in a comment that its own comments can't end.
            SchemaSet seeded = Set("CREATE SEQUENCE dbo.S /* seed */ START WITH 1"), plain = Set("CREATE SEQUENCE dbo.S START WITH 5");
            var review = ChangeScripter.Generate(SchemaComparer.Compare(seeded, plain, options), seeded, plain, options, new ScriptOptions { LeftToRight = true });
            // The output is parsed with the ScriptDom TSql170 parser with quoted identifiers on,
            // and must give no errors, so the quoted definition cannot close its enclosing comment
            // early.
            new Microsoft.SqlServer.TransactSql.ScriptDom.TSql170Parser(true).Parse(new System.IO.StringReader(review.Text), out var errors);
            // The comment markers inside the quoted definition are split by spaces, so they no
            // longer open or close a comment.
            Assert.Contains("/ * seed * /", review.Text);
            Assert.Empty(errors);
        }

        [Fact]
        public void A_project_leaves_out_the_files_its_wildcard_items_exclude()
        {
            // A fresh random folder under the temp path keeps this test's files apart from any
            // others.
            string root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName());
            System.IO.Directory.CreateDirectory(root);
            foreach (var name in new[] { "Orders.sql", "SeedData.sql" })
                System.IO.File.WriteAllText(System.IO.Path.Combine(root, name), "SELECT 1");
            // The project builds every .sql file but lists Seed*.sql as None, so SeedData.sql must
            // be left out of the resolved files.
            System.IO.File.WriteAllText(System.IO.Path.Combine(root, "Db.sqlproj"),
                "<Project><ItemGroup><Build Include=\"*.sql\" /><None Include=\"Seed*.sql\" /></ItemGroup></Project>");

            var source = SourceLoader.Resolve(System.IO.Path.Combine(root, "Db.sqlproj"));

            // Only file names are compared, so the check holds whichever folder the paths are
            // rooted in.
            Assert.Equal(new[] { "Orders.sql" }, source.Files.Select(System.IO.Path.GetFileName));
        }

        [Fact]
        public void IgnoreCase_decides_whether_a_recased_view_differs()
        {
            // Without IgnoreCase, the lower-case view text no longer matches.
            var strict = SchemaComparer.Compare(Left, Right, new CompareOptions { IgnoreCase = false });

            Assert.Equal(CompareStatus.Different, Item(strict, "Recent").Status);
        }

        [Fact]
        public void Excluded_objects_and_schemas_are_left_out_of_the_compare()
        {
            // ExcludeObjects takes one Type:schema.name entry per line, and the second entry still
            // matches Gone although its case differs.
            var items = SchemaComparer.Compare(Left, Right, new CompareOptions { ExcludeObjects = "Table:dbo.Orders\nProcedure:DBO.GONE" });
            // Every object sits in dbo, so excluding that schema leaves nothing to compare.
            var bySchema = SchemaComparer.Compare(Left, Right, new CompareOptions { ExcludeSchemas = "dbo" });

            Assert.DoesNotContain(items, i => i.Name == "Orders" || i.Name == "Gone");
            Assert.Contains(items, i => i.Name == "GetOrders");
            Assert.Empty(bySchema);
        }

        [Fact]
        public void A_batch_that_does_not_parse_is_compared_as_text()
        {
            // SELEC does not parse, so both sides fall back to a text comparison; the sides differ
            // only in spacing, which the default options ignore.
            var left = Set("CREATE PROCEDURE dbo.P AS SELEC 1");
            var right = Set("CREATE PROCEDURE dbo.P AS   SELEC 1");

            var item = SchemaComparer.Compare(left, right, new CompareOptions()).Single();

            Assert.Equal(SchemaObjectType.Procedure, item.Type);
            Assert.Equal(CompareStatus.Identical, item.Status);
            // The text fallback is recorded in the left set's Warnings.
            Assert.Contains(left.Warnings, w => w.Contains("compared as text"));
        }

        [Fact]
        public void A_module_after_GO_is_read_without_the_separator_and_scripted_as_create_or_alter()
        {
            // The leading SELECT batch is not an object; the procedure after GO must be stored
            // without the separator line in front of it.
            var set = Set("SELECT 1\nGO\nCREATE PROCEDURE dbo.P AS SELECT 2");

            Assert.StartsWith("CREATE PROCEDURE", set.Objects.Values.Single(o => o.Name == "P").Statements.Single().Text);
            // Text that already says CREATE OR ALTER comes back unchanged, and an ALTER after a
            // leading comment line is rewritten in place, keeping the comment.
            Assert.Equal("CREATE OR ALTER VIEW v AS SELECT 1", ChangeScripter.CreateOrAlter("CREATE OR ALTER VIEW v AS SELECT 1"));
            Assert.Equal("-- x\nCREATE OR ALTER PROCEDURE p AS SELECT 1", ChangeScripter.CreateOrAlter("-- x\nALTER PROCEDURE p AS SELECT 1"));
        }

        [Fact]
        public void Redundant_parentheses_system_names_and_filegroups_are_evened_out()
        {
            // The left table has a system-style constraint name, doubled parentheses around the
            // default and an ON [PRIMARY] filegroup; the right has none of these.
            var left = Set("CREATE TABLE t (a int CONSTRAINT DF__t__a__3B75D760 DEFAULT ((0))) ON [PRIMARY]");
            var right = Set("CREATE TABLE t (a int DEFAULT 0)");

            var options = new CompareOptions();
            var item = SchemaComparer.Compare(left, right, options).Single();
            // Turning off only IgnoreRedundantParentheses makes the pair differ, while the default
            // options even out all three differences.
            var strict = SchemaComparer.Compare(left, right, new CompareOptions { IgnoreRedundantParentheses = false }).Single();

            Assert.Equal(CompareStatus.Identical, item.Status);
            Assert.Equal(CompareStatus.Different, strict.Status);
        }
    }
}

namespace EvraTor.Tests
{
    using EvraTor.Export;
    using EvraTor.SchemaCompare.UI;

    public class SchemaCompareWindowTests
    {
        [Fact]
        public void A_database_side_round_trips_through_its_mssql_form()
        {
            // Format trims both parts, so the parsed server and database come back without
            // surrounding spaces, and a slash inside the database name survives the round trip.
            string text = DatabaseSide.Format(" host\\sql ", "Sales/2024 ");

            Assert.True(DatabaseSide.TryParse(text, out string server, out string database));
            Assert.Equal(("host\\sql", "Sales/2024"), (server, database));
            // An mssql form without a database, and a plain folder path, are both rejected.
            Assert.False(DatabaseSide.TryParse("mssql://host/", out _, out _));
            Assert.False(DatabaseSide.TryParse("C:\\scripts", out _, out _));
        }

        [Fact]
        public void History_keeps_the_newest_first_without_repeats_and_only_twelve()
        {
            // The history starts full, at twelve entries, p1 to p12.
            var history = Enumerable.Range(1, 12).Select(i => "p" + i).ToList();

            // Remember matches ignoring case, so P5 replaces p5 and moves to the front; then new
            // pushes p12 off the end to keep twelve entries.
            CompareSettings.Remember(history, "P5");
            CompareSettings.Remember(history, "new");

            Assert.Equal(new[] { "new", "P5", "p1", "p2" }, history.Take(4));
            Assert.Equal(12, history.Count);
            Assert.DoesNotContain("p12", history);
        }

        [Fact]
        public void Scripted_database_files_get_names_windows_accepts()
        {
            // Backslash, colon, asterisk and question mark each become an underscore, while dots
            // are kept.
            Assert.Equal("host_sql_a_b_.Table", ExportFileNaming.SanitizeFileName("host\\sql:a*b?.Table"));
            // The slash in the object name becomes an underscore, and the file name is built as
            // schema.name.type.sql.
            Assert.Equal("dbo.T_x.Table.sql", MssqlDumpLayout.FileName(new HashSet<string>(), "dbo", "T/x", "Table"));
        }

        [Fact]
        public void The_diff_pairs_changed_lines_and_groups_them_into_hunks()
        {
            // Inside a changed run, lines are paired by position, so b and c pair with B2 and C2
            // as Changed rows, and the extra f is RightOnly.
            var rows = LineDiff.Compare("a\nb\nc\nd\ne", "a\nB2\nC2\nd\ne\nf", ignoreCase: false, ignoreWhitespace: true);
            // Hunks are inclusive row-index ranges over the diff rows: rows 1 to 2 hold the
            // changed pair and row 5 holds the added line.
            var hunks = LineDiff.Hunks(rows);

            Assert.Equal(new[] { DiffKind.Same, DiffKind.Changed, DiffKind.Changed, DiffKind.Same, DiffKind.Same, DiffKind.RightOnly },
                rows.Select(r => r.Kind).ToArray());
            Assert.Equal(new[] { (1, 2), (5, 5) }, hunks);
            Assert.Equal(("b", "B2", 2, 2), (rows[1].Left, rows[1].Right, rows[1].LeftNumber, rows[1].RightNumber));
            // Spacing-only differences give no hunks, and neither does a statement broken across
            // lines, so with ignoreWhitespace set, line breaks count as whitespace.
            Assert.Empty(LineDiff.Hunks(LineDiff.Compare("x  y", "x y", false, true)));
            Assert.Empty(LineDiff.Hunks(LineDiff.Compare("CREATE VIEW v AS SELECT Id FROM t WHERE Id > 0",
                "CREATE VIEW v AS\nSELECT Id\nFROM t WHERE Id > 0", false, true)));
            // With no right text, every left line is LeftOnly and its right line number is 0.
            var leftOnly = LineDiff.Compare("CREATE TABLE t (\n  id int)", null, false, true);
            Assert.Equal(new[] { (DiffKind.LeftOnly, 0), (DiffKind.LeftOnly, 0) }, leftOnly.Select(r => (r.Kind, r.RightNumber)).ToArray());
        }
    }
}
