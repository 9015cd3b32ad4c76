/*
 * Reduces one schema object to a single comparison text, so that two databases' versions can be
 * set side by side. A table with a CREATE TABLE goes through BuildTable, which parses each
 * statement and runs the Canonicalizer visitor over it, then splits it into columns, constraints,
 * indexes, properties and leftover statements; TableText then rebuilds them in a fixed order.
 * Every other object goes statement by statement through StatementText: modules and batches that
 * fail to parse are filtered token by token in ModuleText, and the rest are parsed, canonicalized
 * and regenerated. The only state shared between calls is a concurrent cache of each node type's
 * writable properties.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using EvraTor.Export;
using EvraTor.IntelliSense;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace EvraTor.SchemaCompare.Engine
{
    /// <summary>
    /// Turns an object's statements into the text that is compared, under the options: modules
    /// keep their own text with comments, whitespace, brackets and the like evened out; every
    /// other statement is parsed, trimmed of what the options ignore and generated anew, so two
    /// spellings of one definition come out alike. Each call parses afresh, so it is safe to run
    /// in parallel.
    /// </summary>
    public static class Normalizer
    {
        /// <summary>An index of a table, from CREATE INDEX or from the table's own definition.</summary>
        public sealed class IndexPart
        {
            /// <summary>Its name, or its text when it has none.</summary>
            public string Key { get; set; }
            /// <summary>
            /// Null when the index is unnamed, and then Key holds its generated text instead.
            /// </summary>
            public string Name { get; set; }
            /// <summary>A CREATE ... INDEX statement, or for IsAlter an INDEX clause for ALTER TABLE ADD.</summary>
            public string Text { get; set; }
            /// <summary>
            /// True only for a UNIQUE CREATE INDEX or a UNIQUE inline index; false for every other
            /// index statement kind.
            /// </summary>
            public bool IsUnique { get; set; }
            /// <summary>Added through ALTER TABLE ... ADD INDEX rather than CREATE INDEX.</summary>
            public bool IsAlter { get; set; }
            /// <summary>
            /// Set only for a CREATE FULLTEXT INDEX statement.
            /// </summary>
            public bool IsFullText { get; set; }
            /// <summary>
            /// Case-insensitive set of every column the index statement references: key, included
            /// and filter columns, plus the full-text, XML or spatial column.
            /// </summary>
            public HashSet<string> Columns { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A table taken apart. Create is its CREATE TABLE with the columns, constraints and
        /// indexes moved out of Definition into the lists here, so a caller can put back the parts
        /// it wants, generate, and clear them again.
        /// </summary>
        public sealed class TableModel
        {
            /// <summary>
            /// The first CREATE TABLE that has a definition; a later one goes to Tail. Null when
            /// there is none, and Normalize then compares the object statement by statement.
            /// </summary>
            public CreateTableStatement Create { get; set; }
            /// <summary>
            /// The same node as Create.Definition, kept empty by Take; TableText fills it only for
            /// the moment it generates.
            /// </summary>
            public TableDefinition Definition { get; set; }
            /// <summary>
            /// In the order met: the CREATE TABLE's columns first, then those from each ALTER TABLE
            /// ADD.
            /// </summary>
            public List<ColumnDefinition> Columns { get; } = new List<ColumnDefinition>();
            /// <summary>Table constraints; NotTrusted for one added WITH NOCHECK.</summary>
            public List<(ConstraintDefinition Constraint, bool NotTrusted)> Constraints { get; } = new List<(ConstraintDefinition, bool)>();
            /// <summary>
            /// Both CREATE ... INDEX statements and inline INDEX clauses, each already generated as
            /// text.
            /// </summary>
            public List<IndexPart> Indexes { get; } = new List<IndexPart>();
            /// <summary>ALTER TABLE ... NOCHECK CONSTRAINT statements.</summary>
            public List<string> Disabled { get; } = new List<string>();
            /// <summary>The table's other statements, as compared.</summary>
            public List<string> Tail { get; } = new List<string>();
            /// <summary>
            /// Extended properties read from EXEC statements; TableText orders them by SortKey.
            /// </summary>
            public List<ExtendedProperty> Properties { get; } = new List<ExtendedProperty>();
            /// <summary>
            /// Generated by BuildTable after every statement is taken, so it holds no columns,
            /// constraints or indexes.
            /// </summary>
            internal string Shell;

            /// <summary>The CREATE TABLE without its columns, constraints and indexes: the table's own options.</summary>
            public string ShellText() => Shell ?? "";
        }

        /// <summary>
        /// Two-letter constraint prefix, two underscores, any text, two underscores, then at least
        /// eight hex digits at the end.
        /// </summary>
        private static readonly Regex SystemName = new Regex(@"^(PK|UQ|DF|FK|CK)__.+__[0-9A-Fa-f]{8,}$", RegexOptions.Compiled);

        /// <summary>
        /// The same object and options always yield the same text, since each statement is parsed
        /// afresh here and nothing is kept between calls.
        /// </summary>
        public static string Normalize(SchemaObject obj, CompareOptions o)
        {
            // A table whose statements hold no CREATE TABLE with a definition falls through to the
            // per-statement path below.
            if (obj.Type == SchemaObjectType.Table)
            {
                TableModel table = BuildTable(obj, o);
                if (table.Create != null)
                    return TableText(table, o);
            }
            // Session settings are dropped only when the option asks; in the table path BuildTable
            // drops them regardless. Null or empty texts, which StatementText returns for ignored
            // statements, are left out.
            return string.Join("\n", obj.Statements
                .Where(s => !(s.IsSessionSetting && o.IgnoreSessionSettings))
                .Select(s => StatementText(s, o))
                .Where(t => !string.IsNullOrEmpty(t)));
        }

        /// <summary>The statements as written, for showing the original side by side.</summary>
        public static string Raw(SchemaObject obj) =>
            obj == null ? "" : string.Join("\n", obj.Statements.Select(s => s.Text.Trim()));

        /// <summary>
        /// Delegates to ExportStatements.Quote, so names are bracketed here just as they are in
        /// export scripts.
        /// </summary>
        public static string Bracket(string name) => ExportStatements.Quote(name);

        /// <summary>A multi-part name, each part bracketed: [dbo].[Orders].</summary>
        public static string Name(SchemaObjectName name) =>
            name == null ? "" : string.Join(".", name.Identifiers.Select(i => Bracket(i.Value)));

        /// <summary>A name SQL Server made up for an unnamed constraint, such as DF__Orders__Total__3B75D760.</summary>
        public static bool IsSystemName(string name) => name != null && SystemName.IsMatch(name);

        /// <summary>The first statement of a text; null when it does not parse.</summary>
        public static TSqlStatement Parse(string text)
        {
            // Any parse error anywhere in the text gives null, even one in a later statement.
            var script = Sql.NewParser().Parse(new StringReader(text ?? ""), out IList<ParseError> errors) as TSqlScript;
            // Only the first statement of the first batch that has statements is returned; any
            // others are dropped.
            return errors.Count > 0 ? null : script?.Batches.SelectMany(b => b.Statements).FirstOrDefault();
        }

        /// <summary>
        /// Trimmed, so trailing newlines from the generator cannot make two texts differ.
        /// </summary>
        public static string Generate(TSqlFragment fragment)
        {
            Sql.NewGenerator().GenerateScript(fragment, out string text);
            return text.Trim();
        }

        /// <summary>The fragment generated, then its tokens evened out under the options when given.</summary>
        public static string GenerateCanonical(TSqlFragment fragment, CompareOptions o = null)
        {
            string text = Generate(fragment);
            // Without options the generator's text is returned as is; with them it goes through
            // ModuleText's token pass as well.
            return o == null ? text : ModuleText(text, o);
        }

        /// <summary>
        /// A module's text as compared: its tokens as written, less what the options ignore.
        /// Case is left to the comparison.
        /// </summary>
        public static string ModuleText(string text, CompareOptions o)
        {
            // Token errors are discarded. When no token stream comes back, the text is returned
            // unchanged, with no option applied.
            IList<TSqlParserToken> tokens = Sql.NewParser().GetTokenStream(new StringReader(text ?? ""), out _);
            if (tokens == null)
                return text;

            // Records the indices of up to the first four tokens that are neither whitespace,
            // comments nor end of file, which is enough to read CREATE OR ALTER PROCEDURE.
            var significant = new List<int>();
            for (int i = 0; i < tokens.Count && significant.Count < 4; i++)
                if (!IsTrivia(tokens[i].TokenType) && tokens[i].TokenType != TSqlTokenType.EndOfFile)
                    significant.Add(i);
            // CREATE OR ALTER PROCEDURE and ALTER PROCEDURE read as CREATE PROCEDURE.
            int skipFrom = -1, skipTo = -1, asCreate = -1;
            // For "CREATE OR ALTER PROCEDURE p", skipFrom is the token after CREATE and skipTo is
            // ALTER, so " OR ALTER" and anything between is dropped and "CREATE PROCEDURE p"
            // remains; "ALTER VIEW v" instead has its ALTER token rewritten. With skipFrom and
            // skipTo both at -1, no token index falls in the range.
            if (o.IgnoreCreateOrAlter && significant.Count >= 2)
            {
                TSqlParserToken first = tokens[significant[0]];
                if (first.TokenType == TSqlTokenType.Create && significant.Count >= 4
                    && tokens[significant[1]].TokenType == TSqlTokenType.Or && IsModuleWord(tokens[significant[3]]))
                    (skipFrom, skipTo) = (significant[0] + 1, significant[2]);
                else if (first.TokenType == TSqlTokenType.Alter && IsModuleWord(tokens[significant[1]]))
                    asCreate = significant[0];
            }

            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < tokens.Count; i++)
            {
                TSqlParserToken t = tokens[i];
                string piece = t.Text ?? "";
                if (i >= skipFrom && i <= skipTo)
                    continue;
                if (i == asCreate)
                    piece = "CREATE";
                switch (t.TokenType)
                {
                    case TSqlTokenType.EndOfFile:
                        continue;
                    case TSqlTokenType.SingleLineComment:
                    case TSqlTokenType.MultilineComment:
                        // A comment becomes a newline when it spans lines and a space otherwise,
                        // so the tokens on either side stay apart and the line breaks stay where
                        // they were.
                        if (o.IgnoreComments)
                            piece = piece.IndexOf('\n') >= 0 ? "\n" : " ";
                        break;
                    case TSqlTokenType.Semicolon:
                        if (o.IgnoreSemicolons)
                            continue;
                        break;
                    case TSqlTokenType.QuotedIdentifier:
                        // Only bracketed or double-quoted identifiers are affected; Unbracket
                        // leaves the quotes on wherever removing them would change how the name
                        // reads.
                        if (o.IgnoreBrackets)
                            piece = Unbracket(piece);
                        break;
                }
                sb.Append(piece);
            }
            // With IgnoreWhitespace the result is rebuilt from LineDiff.Lines under its
            // whitespace-ignoring mode, one line per entry joined by newlines.
            return o.IgnoreWhitespace
                ? string.Join("\n", LineDiff.Lines(sb.ToString(), ignoreWhitespace: true))
                : sb.ToString();
        }

        /// <summary>The columns a constraint covers or reads.</summary>
        public static HashSet<string> ColumnsOf(ConstraintDefinition constraint)
        {
            // A foreign key's own columns and a default's FOR column are plain identifiers, not
            // column references, so the visitor misses them and they are added here.
            HashSet<string> columns = ColumnsIn(constraint);
            if (constraint is ForeignKeyConstraintDefinition fk)
                columns.UnionWith(fk.Columns.Select(c => c.Value));
            if (constraint is DefaultConstraintDefinition d && d.Column != null)
                columns.Add(d.Column.Value);
            return columns;
        }

        /// <summary>A fresh model of the table, built under the options.</summary>
        public static TableModel BuildTable(SchemaObject obj, CompareOptions o)
        {
            // Built from freshly parsed trees on every call, because Take and TableText move nodes
            // around and empty lists inside them.
            var model = new TableModel();
            foreach (SourceStatement st in obj.Statements.Where(s => !s.IsSessionSetting))
            {
                // A statement marked as unparsed, or one that fails to parse, goes to Tail as its
                // filtered text.
                TSqlStatement statement = st.Parsed ? Parse(st.Text) : null;
                if (statement == null)
                {
                    model.Tail.Add(ModuleText(st.Text, o));
                    continue;
                }
                // Canonicalizing before the parts are taken means collations, system names,
                // filegroups and redundant parentheses are already gone from the nodes the model
                // keeps.
                Canonicalize(statement, o);
                switch (statement)
                {
                    // Only the first CREATE TABLE with a definition is taken apart; any later one
                    // matches no case here and is generated into Tail.
                    case CreateTableStatement create when model.Create == null && create.Definition != null:
                        model.Create = create;
                        model.Definition = create.Definition;
                        Take(model, create.Definition, create.SchemaObjectName, false, false, o);
                        break;
                    // A constraint added WITH NOCHECK is marked untrusted unless trust is ignored.
                    // The viaAlter flag keeps its indexes as INDEX clauses. Anything Take leaves
                    // behind, such as a system-time period, is still generated into Tail.
                    case AlterTableAddTableElementStatement add when add.Definition != null:
                        Take(model, add.Definition, add.SchemaObjectName,
                             !o.IgnoreConstraintTrust && add.ExistingRowsCheckEnforcement == ConstraintEnforcement.NoCheck, true, o);
                        if (!IsEmpty(add.Definition))
                            model.Tail.Add(GenerateCanonical(add, o));
                        break;
                    // A NOCHECK CONSTRAINT is kept only while trust matters, and it is generated
                    // without the options' token pass. A CHECK CONSTRAINT statement fails the when
                    // clause and lands in Tail through the default case.
                    case AlterTableConstraintModificationStatement check when check.ConstraintEnforcement == ConstraintEnforcement.NoCheck:
                        if (!o.IgnoreConstraintTrust)
                            model.Disabled.Add(GenerateCanonical(check));
                        break;
                    case ExecuteStatement exec when ExtendedProperty.TryParse(exec, out ExtendedProperty property):
                        model.Properties.Add(property);
                        break;
                    default:
                        // Each remaining statement enters Tail in source order, and TableText
                        // keeps that order.
                        if (IsIndex(statement))
                            model.Indexes.Add(IndexOf(statement, o));
                        else
                            model.Tail.Add(GenerateCanonical(statement, o));
                        break;
                }
            }
            // Generated last, after every ALTER TABLE ADD has also been emptied into the model.
            if (model.Create != null)
                model.Shell = GenerateCanonical(model.Create, o);
            return model;
        }

        private static string StatementText(SourceStatement st, CompareOptions o)
        {
            // Parsing happens before anything else so that the statement kind can decide the path.
            TSqlStatement statement = st.Parsed ? Parse(st.Text) : null;
            // A batch that does not parse, and a module, compare by their own text.
            if (statement == null || statement is ProcedureStatementBodyBase || statement is ViewStatementBody
                || statement is TriggerStatementBody)
                return ModuleText(st.Text, o);
            // A null return is how an ignored statement is left out, since Normalize skips empty
            // texts.
            if ((o.IgnoreExtendedProperties && ExtendedProperty.TryParse(statement, out _))
                || (o.IgnoreIndexes && IsIndex(statement))
                || (o.IgnoreConstraintTrust && statement is AlterTableConstraintModificationStatement))
                return null;
            // Canonicalize only runs once the statement is known to be compared.
            Canonicalize(statement, o);
            return GenerateCanonical(statement, o);
        }

        /// <summary>
        /// Produces, in order: the CREATE TABLE with its columns and trusted constraints, one line
        /// per untrusted constraint, the indexes sorted by text, the NOCHECK statements, the Tail,
        /// and the extended properties sorted by SortKey.
        /// </summary>
        private static string TableText(TableModel table, CompareOptions o)
        {
            // Names are compared case-insensitively, so Id, amount, Name are emitted as amount,
            // Id, Name.
            var columns = o.IgnoreColumnOrder
                ? table.Columns.OrderBy(c => c.ColumnIdentifier.Value, StringComparer.OrdinalIgnoreCase).ToList()
                : table.Columns;
            foreach (ColumnDefinition column in columns)
                table.Definition.ColumnDefinitions.Add(column);
            // Untrusted constraints stay out of the CREATE and follow it as WITH NOCHECK ADD
            // lines, so a difference in trust shows as its own line.
            foreach (var (constraint, _) in table.Constraints.Where(c => !c.NotTrusted))
                table.Definition.TableConstraints.Add(constraint);
            var lines = new List<string> { GenerateCanonical(table.Create, o) };
            // The lists are emptied again right after generating, so Definition goes back to the
            // empty state BuildTable left it in.
            table.Definition.ColumnDefinitions.Clear();
            table.Definition.TableConstraints.Clear();

            lines.AddRange(table.Constraints.Where(c => c.NotTrusted).Select(c => "WITH NOCHECK ADD " + GenerateCanonical(c.Constraint, o)));
            if (!o.IgnoreIndexes)
                lines.AddRange(table.Indexes.Select(i => i.Text).OrderBy(t => t, StringComparer.OrdinalIgnoreCase));
            lines.AddRange(table.Disabled);
            lines.AddRange(table.Tail);
            if (!o.IgnoreExtendedProperties)
                lines.AddRange(table.Properties.OrderBy(p => p.SortKey, StringComparer.Ordinal).Select(p => p.ToScript()));
            return string.Join("\n", lines);
        }

        /// <summary>Moves a definition's columns, constraints and indexes into the model.</summary>
        private static void Take(TableModel model, TableDefinition definition, SchemaObjectName table, bool notTrusted, bool viaAlter, CompareOptions o)
        {
            // Columns are added before constraints are read, so a DEFAULT ... FOR a column can
            // find that column even when both sit in the same definition.
            model.Columns.AddRange(definition.ColumnDefinitions);
            // For example, ADD CONSTRAINT DF_T DEFAULT 0 FOR Total on a column with no default
            // becomes that column's own DEFAULT 0 named DF_T. When the column is missing or
            // already has a default, the constraint stays a table constraint.
            foreach (ConstraintDefinition constraint in definition.TableConstraints)
            {
                // ADD DEFAULT ... FOR a column reads as the column's own default, as it would be
                // written inline.
                if (constraint is DefaultConstraintDefinition d && d.Column != null
                    && model.Columns.FirstOrDefault(c => string.Equals(c.ColumnIdentifier.Value, d.Column.Value, StringComparison.OrdinalIgnoreCase))
                        is { DefaultConstraint: null } column)
                    column.DefaultConstraint = new DefaultConstraintDefinition { ConstraintIdentifier = d.ConstraintIdentifier, Expression = d.Expression };
                else
                    model.Constraints.Add((constraint, notTrusted));
            }
            // Each inline index is generated to text at once, with the table name needed to form a
            // CREATE INDEX.
            foreach (IndexDefinition index in definition.Indexes)
                model.Indexes.Add(InlineIndex(index, table, viaAlter, o));
            // Emptying the lists moves the nodes out of the definition, so the model holds the
            // only references to them.
            definition.ColumnDefinitions.Clear();
            definition.TableConstraints.Clear();
            definition.Indexes.Clear();
        }

        /// <summary>
        /// A system-time period counts as content, so an ALTER TABLE ADD PERIOD FOR SYSTEM_TIME
        /// still reaches Tail.
        /// </summary>
        private static bool IsEmpty(TableDefinition definition) =>
            definition.ColumnDefinitions.Count == 0 && definition.TableConstraints.Count == 0 && definition.Indexes.Count == 0
            && definition.SystemTimePeriod == null;

        private static IndexPart InlineIndex(IndexDefinition index, SchemaObjectName table, bool viaAlter, CompareOptions o)
        {
            // Null when the clause names no kind; Clustered is left null in that case too, so the
            // generator writes neither CLUSTERED nor NONCLUSTERED, matching the written text.
            IndexTypeKind? kind = index.IndexType?.IndexTypeKind;
            // An index written inside CREATE TABLE is scripted as the CREATE INDEX it amounts to;
            // the columnstore and hash kinds have no such form and stay an INDEX clause.
            bool plain = kind == null || kind == IndexTypeKind.Clustered || kind == IndexTypeKind.NonClustered;
            TSqlFragment fragment = index;
            // For example, INDEX IX_A NONCLUSTERED (A) inside CREATE TABLE dbo.T becomes CREATE
            // NONCLUSTERED INDEX IX_A ON dbo.T (A), so an inline index and a separate CREATE INDEX
            // compare alike.
            if (!viaAlter && plain)
            {
                var create = new CreateIndexStatement
                {
                    Name = index.Name, OnName = table, Unique = index.Unique, FilterPredicate = index.FilterPredicate,
                    OnFileGroupOrPartitionScheme = index.OnFileGroupOrPartitionScheme, FileStreamOn = index.FileStreamOn,
                    Clustered = kind == null ? (bool?)null : kind == IndexTypeKind.Clustered
                };
                // The column, include and option nodes are added by reference into the new
                // statement, not copied.
                foreach (ColumnWithSortOrder column in index.Columns) create.Columns.Add(column);
                foreach (ColumnReferenceExpression column in index.IncludeColumns) create.IncludeColumns.Add(column);
                foreach (IndexOption option in index.IndexOptions) create.IndexOptions.Add(option);
                fragment = create;
            }
            string text = GenerateCanonical(fragment, o);
            // IsAlter is true when the INDEX clause form was kept: indexes from ALTER TABLE ADD
            // and the columnstore and hash kinds. An unnamed index is keyed by its text.
            return new IndexPart
            {
                Name = index.Name?.Value, Key = index.Name?.Value ?? text, Text = text, IsUnique = index.Unique,
                IsAlter = fragment == index, Columns = ColumnsIn(index)
            };
        }

        private static bool IsIndex(TSqlStatement statement) =>
            statement is CreateIndexStatement || statement is CreateColumnStoreIndexStatement || statement is CreateFullTextIndexStatement
            || statement is CreateXmlIndexStatement || statement is CreateSelectiveXmlIndexStatement || statement is CreateSpatialIndexStatement;

        private static IndexPart IndexOf(TSqlStatement statement, CompareOptions o)
        {
            // Tokens are evened out under the options, so bracket and comment differences do not
            // split one index into two.
            string text = GenerateCanonical(statement, o);
            // Reads any public Name property that holds an Identifier; an index type without one
            // gets a null name.
            string name = (statement.GetType().GetProperty("Name")?.GetValue(statement) as Identifier)?.Value;
            // An unnamed full-text index gets the fixed key FULLTEXT rather than its text.
            bool fullText = statement is CreateFullTextIndexStatement;
            var columns = ColumnsIn(statement);
            switch (statement)
            {
                // These columns are Identifiers rather than column references, so they are added
                // here explicitly.
                case CreateFullTextIndexStatement f: columns.UnionWith(f.FullTextIndexColumns.Select(c => c.Name.Value)); break;
                case CreateXmlIndexStatement x when x.XmlColumn != null: columns.Add(x.XmlColumn.Value); break;
                case CreateSpatialIndexStatement s when s.SpatialColumnName != null: columns.Add(s.SpatialColumnName.Value); break;
            }
            return new IndexPart
            {
                Name = name, Key = name ?? (fullText ? "FULLTEXT" : text), Text = text,
                IsUnique = (statement as CreateIndexStatement)?.Unique == true, IsFullText = fullText, Columns = columns
            };
        }

        /// <summary>
        /// Walks the whole fragment, so columns read in filters and expressions count as well as
        /// key columns.
        /// </summary>
        private static HashSet<string> ColumnsIn(TSqlFragment fragment)
        {
            var collector = new ColumnCollector();
            fragment.Accept(collector);
            return collector.Columns;
        }

        /// <summary>
        /// Keeps only the last part of each reference, so t.Total and Total both give Total. The
        /// set ignores case.
        /// </summary>
        private sealed class ColumnCollector : TSqlFragmentVisitor
        {
            public HashSet<string> Columns { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            public override void Visit(ColumnReferenceExpression node)
            {
                var last = node.MultiPartIdentifier?.Identifiers.LastOrDefault();
                if (last != null)
                    Columns.Add(last.Value);
            }
        }

        /// <summary>
        /// End of file is not trivia; ModuleText excludes it separately.
        /// </summary>
        private static bool IsTrivia(TSqlTokenType type) =>
            type == TSqlTokenType.WhiteSpace || type == TSqlTokenType.SingleLineComment || type == TSqlTokenType.MultilineComment;

        private static bool IsModuleWord(TSqlParserToken token)
        {
            // Upper-cased, so proc and Procedure match as well.
            string word = (token.Text ?? "").ToUpperInvariant();
            return word == "PROC" || word == "PROCEDURE" || word == "VIEW" || word == "FUNCTION" || word == "TRIGGER";
        }

        /// <summary>[name] without brackets where it reads the same without them.</summary>
        private static string Unbracket(string token)
        {
            // Only a token wrapped in a matching pair of brackets or double quotes is changed.
            if (token.Length < 2 || !((token[0] == '[' && token[token.Length - 1] == ']') || (token[0] == '"' && token[token.Length - 1] == '"')))
                return token;
            // Turns doubled closing quotes back into single ones: [a]]b] gives a]b, and "x""y"
            // gives x"y.
            string inner = token.Substring(1, token.Length - 2).Replace(token[0] == '[' ? "]]" : "\"\"", token[0] == '[' ? "]" : "\"");
            // The quotes come off only when SqlIdentifierQuoting.QuoteIfNeeded gives the bare name
            // back unchanged; [Total] becomes Total in that case, and otherwise the token is kept
            // as written.
            return SqlIdentifierQuoting.QuoteIfNeeded(inner) == inner ? inner : token;
        }

        // ---- the options applied to the tree ---------------------------------

        private static void Canonicalize(TSqlFragment fragment, CompareOptions o) => fragment.Accept(new Canonicalizer(o));

        /// <summary>
        /// Keyed by node type and shared between every visitor; the concurrent dictionary lets
        /// Normalize run on several threads at once.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, PropertyInfo[]> WritableProperties = new ConcurrentDictionary<Type, PropertyInfo[]>();

        /// <summary>
        /// Edits the tree in place: nodes are cleared or replaced through their parent's
        /// properties, because a node cannot replace itself.
        /// </summary>
        private sealed class Canonicalizer : TSqlFragmentVisitor
        {
            private readonly CompareOptions _o;

            public Canonicalizer(CompareOptions o)
            {
                _o = o;
            }

            /// <summary>
            /// This overload is reached for every node of every type, so one method handles all the
            /// options.
            /// </summary>
            public override void Visit(TSqlFragment node)
            {
                switch (node)
                {
                    case ColumnDefinition column when _o.IgnoreCollation:
                        column.Collation = null;
                        break;
                    // For example, DF__Orders__Total__3B75D760 on one side and a default with a
                    // different generated suffix on the other both become unnamed and compare
                    // equal.
                    case ConstraintDefinition constraint when _o.IgnoreSystemNames && IsSystemName(constraint.ConstraintIdentifier?.Value):
                        constraint.ConstraintIdentifier = null;
                        break;
                    case CreateSchemaStatement schema when _o.IgnoreSchemaOwnerDbo
                                                          && string.Equals(schema.Owner?.Value, "dbo", StringComparison.OrdinalIgnoreCase):
                        schema.Owner = null;
                        break;
                }

                // Checks every public, writable, non-indexed property of the node; the array is
                // built by reflection once per type and then reused from the cache.
                foreach (PropertyInfo property in WritableProperties.GetOrAdd(node.GetType(),
                             t => t.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite && p.GetIndexParameters().Length == 0).ToArray()))
                {
                    object value = property.GetValue(node);
                    switch (value)
                    {
                        // A placement is dropped when all filegroups are ignored, or when it is
                        // PRIMARY with no partition columns and only the default is ignored.
                        case FileGroupOrPartitionScheme place when _o.IgnoreAllFilegroups || (_o.IgnoreDefaultFilegroup && place.PartitionSchemeColumns.Count == 0 && IsPrimary(place.Name)):
                            property.SetValue(node, null);
                            break;
                        // Only these two properties hold a filegroup as an
                        // IdentifierOrValueExpression, so other values of that type are left
                        // alone.
                        case IdentifierOrValueExpression place when (property.Name == "TextImageOn" || property.Name == "FileStreamOn")
                                                                     && (_o.IgnoreAllFilegroups || (_o.IgnoreDefaultFilegroup && IsPrimary(place))):
                            property.SetValue(node, null);
                            break;
                        case ParenthesisExpression paren when _o.IgnoreRedundantParentheses:
                            // Around a single value the parentheses change nothing; a default or a
                            // computed column's own outer pair changes nothing either.
                            bool whole = node is DefaultConstraintDefinition || node is ColumnDefinition;
                            // DEFAULT ((0)) becomes 0 because the whole expression is unwrapped,
                            // while elsewhere ((a + b)) keeps the pair around the sum and (5)
                            // becomes 5.
                            ScalarExpression inner = paren;
                            while (inner is ParenthesisExpression p && (whole || p.Expression is PrimaryExpression))
                                inner = p.Expression;
                            property.SetValue(node, inner);
                            break;
                        case BooleanParenthesisExpression boolean when _o.IgnoreRedundantParentheses:
                            // Inside a CHECK constraint every outer pair goes, so CHECK ((Total >
                            // 0)) compares as Total > 0; elsewhere a doubled pair ((a = 1))
                            // shrinks to (a = 1).
                            BooleanExpression condition = boolean;
                            while (condition is BooleanParenthesisExpression b
                                   && (node is CheckConstraintDefinition || b.Expression is BooleanParenthesisExpression))
                                condition = b.Expression;
                            property.SetValue(node, condition);
                            break;
                    }
                }

                // The IndexOptions list is found by reflection, so any node type that carries one
                // is handled.
                if ((_o.IgnoreAllIndexOptions || _o.IgnoreDefaultIndexOptions)
                    && node.GetType().GetProperty("IndexOptions")?.GetValue(node) is IList<IndexOption> options)
                {
                    // Walks backwards so that RemoveAt does not shift entries still to be checked.
                    for (int i = options.Count - 1; i >= 0; i--)
                        if (_o.IgnoreAllIndexOptions || IsDefault(options[i]))
                            options.RemoveAt(i);
                }
            }

            /// <summary>
            /// Matches PRIMARY in any case; a null name is never PRIMARY.
            /// </summary>
            private static bool IsPrimary(IdentifierOrValueExpression name) =>
                string.Equals(name?.Value, "PRIMARY", StringComparison.OrdinalIgnoreCase);

            /// <summary>An index option set to what SQL Server would use without it.</summary>
            private static bool IsDefault(IndexOption option)
            {
                // Anything not matched below, such as an option set to an expression, counts as
                // non-default and is kept.
                switch (option)
                {
                    case IndexStateOption state:
                        // ALLOW_ROW_LOCKS, ALLOW_PAGE_LOCKS and LOB_COMPACTION are default when
                        // ON; every other on/off option is default when OFF, so PAD_INDEX = OFF is
                        // dropped but PAD_INDEX = ON stays.
                        bool onByDefault = state.OptionKind == IndexOptionKind.AllowRowLocks || state.OptionKind == IndexOptionKind.AllowPageLocks
                                           || state.OptionKind == IndexOptionKind.LobCompaction;
                        return state.OptionState == (onByDefault ? OptionState.On : OptionState.Off);
                    case IndexExpressionOption expression when expression.Expression is IntegerLiteral number:
                        // Compares the literal's text, so FILLFACTOR = 0 or 100 and MAXDOP = 0
                        // count as default.
                        return (expression.OptionKind == IndexOptionKind.FillFactor && (number.Value == "0" || number.Value == "100"))
                               || (expression.OptionKind == IndexOptionKind.MaxDop && number.Value == "0");
                    case DataCompressionOption compression:
                        // DATA_COMPRESSION = NONE is default only when it names no partition
                        // ranges.
                        return compression.CompressionLevel == DataCompressionLevel.None && compression.PartitionRanges.Count == 0;
                    default:
                        return false;
                }
            }
        }
    }
}
