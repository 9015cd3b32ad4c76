/*
 * Tests the helpers behind opening an object's definition and finding it in Object Explorer. These
 * are DefinitionScript.Build, SchemaCache.TypeText, EditorHelper's name parsing and caret lookup,
 * and the server-name and URN helpers. Each test compares exact output strings for literal inputs.
 */
using EvraTor.Definition;
using Xunit;

namespace EvraTor.Tests
{
    public class DefinitionTests
    {
        /// <summary>
        /// The leading comment checks that text before the create keyword survives when the verb is
        /// rewritten.
        /// </summary>
        private const string Procedure = "/* keeps */\r\ncreate procedure dbo.p as select 1";

        /// <summary>
        /// A null mode keeps the verb as written. Alter replaces create in upper case, and
        /// CreateOrAlter inserts OR ALTER after the original create.
        /// </summary>
        [Theory]
        [InlineData(null, "create procedure dbo.p")]
        [InlineData(DefinitionScriptMode.Create, "create procedure dbo.p")]
        [InlineData(DefinitionScriptMode.Alter, "ALTER procedure dbo.p")]
        [InlineData(DefinitionScriptMode.CreateOrAlter, "create OR ALTER procedure dbo.p")]
        public void OpenDefinition_scripts_the_object_in_its_database_with_the_chosen_verb(DefinitionScriptMode? mode, string header)
        {
            // The ] in the database name must come out doubled inside the USE brackets.
            var script = DefinitionScript.Build("Sales]DB", Procedure, mode);

            Assert.Equal("USE [Sales]]DB];\r\nGO\r\n\r\n/* keeps */\r\n" + header + " as select 1", script);
        }

        [Fact]
        public void OpenDefinition_leaves_a_table_script_as_it_is()
        {
            // A table script is returned unchanged even when Alter is asked for, and a null
            // database adds no USE line.
            Assert.Equal("CREATE TABLE t (a int)", DefinitionScript.Build(null, "CREATE TABLE t (a int)", DefinitionScriptMode.Alter));
        }

        [Fact]
        public void Column_types_read_catalog_byte_lengths_as_written()
        {
            // Lengths are in bytes: 100 bytes of nvarchar is 50 characters, and -1 means max.
            // Decimal prints precision and scale, int prints neither, and datetime2 prints only
            // its scale.
            Assert.Equal("nvarchar(50)", Cache.SchemaCache.TypeText("nvarchar", 100, 0, 0));
            Assert.Equal("varbinary(max)", Cache.SchemaCache.TypeText("varbinary", -1, 0, 0));
            Assert.Equal("decimal(18,2)", Cache.SchemaCache.TypeText("decimal", 9, 18, 2));
            Assert.Equal("int", Cache.SchemaCache.TypeText("int", 4, 10, 0));
            Assert.Equal("datetime2(0)", Cache.SchemaCache.TypeText("datetime2", 6, 19, 0));
        }

        [Fact]
        public void Object_names_split_into_up_to_four_bracketed_parts()
        {
            // An empty middle part comes back null, a doubled ] inside brackets becomes one, and
            // five parts is too many, so all four come back null.
            Assert.Equal((null, null, null, "t"), EditorHelper.ParseObjectName("t"));
            Assert.Equal((null, null, "dbo", "my.table"), EditorHelper.ParseObjectName("dbo.[my.table]"));
            Assert.Equal((null, "db", null, "t"), EditorHelper.ParseObjectName("[db]..t"));
            Assert.Equal(("srv", "db", "s", "a]b"), EditorHelper.ParseObjectName("srv.db.s.[a]]b]"));
            Assert.Equal((null, null, null, null), EditorHelper.ParseObjectName("a.b.c.d.e"));
        }

        [Fact]
        public void The_name_under_the_caret_takes_in_dots_and_bracketed_parts()
        {
            const string line = "select * from [Sales DB].dbo.Orders o";

            Assert.Equal("[Sales DB].dbo.Orders", EditorHelper.NameAt(line, line.IndexOf("dbo")));
            // A caret on the space before the alias still returns the name that ends there; a
            // caret between two spaces returns null.
            Assert.Equal("[Sales DB].dbo.Orders", EditorHelper.NameAt(line, line.IndexOf(" o")));
            Assert.Null(EditorHelper.NameAt("a  b", 2));
        }

        [Fact]
        public void LocateInObjectExplorer_matches_server_spellings_and_finds_a_trigger_under_its_table()
        {
            var trigger = new SchemaQueryService.ResolvedObject { Type = "TR", Name = "tr'x", ParentSchema = "dbo", ParentName = "Orders" };

            // Case, a tcp: prefix and port 1433 all normalise away, and localhost becomes (local).
            Assert.Equal(ConnectionHelper.NormalizeHarvestedDataSource("HOST\\SQL"), ConnectionHelper.NormalizeHarvestedDataSource("tcp:host\\sql,1433"));
            Assert.Equal("(local)", ConnectionHelper.NormalizeHarvestedDataSource("localhost"));
            // A trigger's URN nests under its table, and the quote in its name is doubled inside
            // the XPath literal.
            Assert.Equal("Table[@Name='Orders' and @Schema='dbo']/Trigger[@Name='tr''x']", ObjectExplorerHelper.ObjectUrn(trigger));
            Assert.StartsWith("ExtendedStoredProcedure[", ObjectExplorerHelper.ObjectUrn(new SchemaQueryService.ResolvedObject { Type = "X", Name = "xp_x", Schema = "sys" }));
        }
    }
}
