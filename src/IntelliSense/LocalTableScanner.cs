/*
 * Builds a list of the document's temp tables and table variables, with their columns, by walking
 * ScriptDom trees with a Collector visitor. Scan parses the whole document first and falls back to
 * parsing batch by batch. Every tree goes to the same Collector, so a name declared twice keeps
 * its last declaration. IsLocalName and Find let callers recognise such names and look them up
 * without a catalog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvraTor.Cache.Models;
using EvraTor.ScriptCast;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace EvraTor.IntelliSense
{
    /// <summary>
    /// The #temp tables and table variables a document declares, with their columns, since no
    /// catalog holds them: CREATE TABLE #t, DECLARE @t TABLE, and SELECT ... INTO #t where every
    /// column has a name.
    /// </summary>
    internal static class LocalTableScanner
    {
        /// <summary>
        /// One declared table: its name as written and its columns, numbered from 1.
        /// </summary>
        internal sealed class LocalTable
        {
            public string Name { get; set; }
            public IReadOnlyList<CachedColumn> Columns { get; set; }
        }

        /// <summary>
        /// True for any name starting with # or @, so ##global names count too; null or empty gives
        /// false.
        /// </summary>
        public static bool IsLocalName(string name) => !string.IsNullOrEmpty(name) && (name[0] == '#' || name[0] == '@');

        /// <summary>Null when the document does not declare it.</summary>
        public static LocalTable Find(IReadOnlyList<LocalTable> tables, string name) =>
            tables?.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// When the document does not parse, each batch is read on its own, and a batch that does
        /// not parse (the one being typed) still declares the statements the parser did read.
        /// </summary>
        public static IReadOnlyList<LocalTable> Scan(string documentText)
        {
            // An empty or blank document still yields the collector's empty list.
            var collector = new Collector();
            if (string.IsNullOrWhiteSpace(documentText))
                return collector.Tables;

            // The whole-document tree is used only when there were no errors; otherwise every
            // batch is parsed again.
            var whole = Parse(documentText, out bool parsed);
            if (parsed)
            {
                whole.Accept(collector);
                return collector.Tables;
            }
            // Batches are visited in order. For a batch that fails to parse, whatever fragment the
            // parser built, if any, is still visited.
            foreach (var batch in BatchSplitter.Split(documentText))
                Parse(batch.Text, out _)?.Accept(collector);
            return collector.Tables;
        }

        private static TSqlFragment Parse(string sql, out bool parsed)
        {
            using (var reader = new StringReader(sql))
            {
                var fragment = new TSql170Parser(true).Parse(reader, out var errors);
                // Success means no errors at all; the fragment is returned either way.
                parsed = errors.Count == 0;
                return fragment;
            }
        }

        private sealed class Collector : TSqlFragmentVisitor
        {
            /// <summary>
            /// One script generator, shared by all collectors, turns data types back into text.
            /// </summary>
            private static readonly Sql170ScriptGenerator Generator = new Sql170ScriptGenerator();

            public List<LocalTable> Tables { get; } = new List<LocalTable>();

            /// <summary>
            /// Only names beginning with # count, as ordinary tables are known from the catalog; a
            /// CREATE TABLE with no column definitions is skipped.
            /// </summary>
            public override void Visit(CreateTableStatement node)
            {
                var name = node.SchemaObjectName?.BaseIdentifier?.Value;
                if (name != null && name.StartsWith("#", StringComparison.Ordinal) && node.Definition != null)
                    Add(name, node.Definition.ColumnDefinitions);
            }

            public override void Visit(DeclareTableVariableBody node)
            {
                // A table variable is recorded only with both a name and a column definition.
                if (node.VariableName != null && node.Definition != null)
                    Add(node.VariableName.Value, node.Definition.ColumnDefinitions);
            }

            public override void Visit(SelectStatement node)
            {
                var name = node.Into?.BaseIdentifier?.Value;
                // Only a single query specification with INTO a # name counts; a UNION or other
                // combined query is skipped.
                if (name == null || !name.StartsWith("#", StringComparison.Ordinal) || !(node.QueryExpression is QuerySpecification query))
                    return;
                var names = query.SelectElements.Select(ColumnName).ToList();
                // A * or an unnamed expression leaves the columns unknowable.
                if (names.Any(n => n == null))
                    return;
                // Columns from SELECT INTO get no data type and are all marked nullable.
                Add(name, names.Select((n, i) => new CachedColumn { TableName = name, ColumnName = n, Ordinal = i + 1, IsNullable = true }).ToList());
            }

            /// <summary>
            /// An alias wins. Otherwise a column reference gives its last part, so o.CustomerId
            /// gives CustomerId. A star, an unaliased expression such as COUNT(*), or any other
            /// element gives null.
            /// </summary>
            private static string ColumnName(SelectElement element)
            {
                if (!(element is SelectScalarExpression scalar))
                    return null;
                if (scalar.ColumnName != null)
                    return scalar.ColumnName.Value;
                return (scalar.Expression as ColumnReferenceExpression)?.MultiPartIdentifier?.Identifiers.LastOrDefault()?.Value;
            }

            private void Add(string name, IList<ColumnDefinition> definitions)
            {
                // A column is nullable unless it carries an explicit NOT NULL; identity, computed
                // and GENERATED ALWAYS columns are flagged from their definitions.
                Add(name, definitions.Select((d, i) => new CachedColumn
                {
                    TableName = name,
                    ColumnName = d.ColumnIdentifier.Value,
                    Ordinal = i + 1,
                    DataType = d.DataType == null ? null : Script(d.DataType),
                    IsNullable = !d.Constraints.OfType<NullableConstraintDefinition>().Any(c => !c.Nullable),
                    IsIdentity = d.IdentityOptions != null,
                    IsComputed = d.ComputedColumnExpression != null,
                    IsGeneratedAlways = d.GeneratedAlways != null,
                }).ToList());
            }

            private void Add(string name, List<CachedColumn> columns)
            {
                // A later declaration of the same name replaces the earlier one.
                Tables.RemoveAll(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
                Tables.Add(new LocalTable { Name = name, Columns = columns });
            }

            private static string Script(TSqlFragment fragment)
            {
                // Returns the generator's text for the fragment, here a column's data type.
                Generator.GenerateScript(fragment, out string text);
                return text;
            }
        }
    }
}
