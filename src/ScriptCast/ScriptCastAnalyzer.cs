using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace EvraTor.ScriptCast
{
    /// <summary>
    /// Report ScriptCast shows before it starts running a script.
    /// </summary>
    internal static class ScriptCastAnalyzer
    {
        /// <summary>
        /// Parses each batch on its own and merges what it changes into one report. Null, empty or
        /// whitespace input gives an empty report with ParseFailed left false.
        /// </summary>
        public static ScriptChangeReport Analyze(string sql)
        {
            var report = new ScriptChangeReport();

            if (string.IsNullOrWhiteSpace(sql))
                return report;

            // Batches are parsed one at a time, so one that fails only marks the report and the
            // rest are still classified.
            foreach (var batch in BatchSplitter.Split(sql))
            {
                // A new parser per batch. Quoted identifiers are on, so "name" is read as an
                // identifier, not a string.
                var parser = new TSql170Parser(initialQuotedIdentifiers: true);
                TSqlFragment fragment;
                IList<ParseError> errors;
                using (var reader = new StringReader(batch.Text))
                {
                    fragment = parser.Parse(reader, out errors);
                }

                // A script that doesn't even parse through T-SQL 170 can't be
                // classified at all. Say so instead of guessing.
                if (errors.Count > 0 || fragment == null)
                {
                    report.ParseFailed = true;
                    continue;
                }

                // Every batch's visitor shares report.Kinds, so a kind seen in several batches is
                // listed once, in the order it first appears.
                fragment.Accept(new Visitor(report.Kinds));
            }

            return report;
        }

        /// <summary>
        /// Reasons the script can't run inside the one transaction the cast
        /// wraps around it: its own BEGIN TRANSACTION, COMMIT or ROLLBACK, a
        /// statement SQL Server refuses to run inside a transaction (CREATE
        /// DATABASE, BACKUP, RECONFIGURE, the full-text statements), or a
        /// batch that can't be parsed. Each reason carries its line.
        /// 
        /// Returns an empty list if there's nothing wrong.
        /// </summary>
        public static List<string> TransactionBlockers(string sql)
        {
            var reasons = new List<string>();

            if (string.IsNullOrWhiteSpace(sql))
                return reasons;

            foreach (var batch in BatchSplitter.Split(sql))
            {
                var parser = new TSql170Parser(initialQuotedIdentifiers: true);
                TSqlFragment fragment;
                IList<ParseError> errors;
                using (var reader = new StringReader(batch.Text))
                {
                    fragment = parser.Parse(reader, out errors);
                }

                // If it doesn't parse, there's no way of checking what's in it.
                if (errors.Count > 0 || fragment == null)
                {
                    // Only the first failure line per start line is kept. Two batches with the
                    // same start line would collapse into one entry.
                    var line = $"The batch at line {batch.StartLine} couldn't be parsed, so it can't be checked for its own transactions.";
                    if (!reasons.Contains(line))
                        reasons.Add(line);
                    continue;
                }

                fragment.Accept(new BlockerVisitor(reasons, batch.StartLine));
            }

            return reasons;
        }

        private sealed class BlockerVisitor : TSqlFragmentVisitor
        {
            private readonly List<string> _reasons;
            private readonly int _batchStartLine;

            public BlockerVisitor(List<string> reasons, int batchStartLine)
            {
                _reasons = reasons;
                _batchStartLine = batchStartLine;
            }

            /// <summary>
            /// The base visitor calls this for every statement, nested ones too, so a COMMIT inside
            /// an IF or TRY block still counts.
            /// </summary>
            public override void Visit(TSqlStatement node)
            {
                var reason = BlockerFor(node); // null when the statement is fine
                if (reason == null)
                    return;

                // node.StartLine is counted from the start of the batch, so the batch's own start
                // line is added less one. A statement on line 3 of a batch starting at line 10 is
                // reported as line 12.
                var line = $"{reason} (line {_batchStartLine + node.StartLine - 1})";
                // The same blocker on the same line is listed once.
                if (!_reasons.Contains(line))
                    _reasons.Add(line);
            }
        }

        /// <summary>
        /// A reason to refuse the script, or null if the statement is fine.
        /// </summary>
        private static string BlockerFor(TSqlStatement statement)
        {
            switch (statement)
            {
                case BeginTransactionStatement _:
                    return "BEGIN TRANSACTION: the script manages its own transaction";

                case CommitTransactionStatement _:
                    return "COMMIT: the script would commit the cast's transaction";

                case RollbackTransactionStatement _:
                    return "ROLLBACK: the script would end the cast's transaction";

                case CreateDatabaseStatement _:
                case AlterDatabaseStatement _:
                case DropDatabaseStatement _:
                case BackupStatement _:
                case RestoreStatement _:
                case CreateFullTextCatalogStatement _:
                case AlterFullTextCatalogStatement _:
                case DropFullTextCatalogStatement _:
                case CreateFullTextIndexStatement _:
                case AlterFullTextIndexStatement _:
                case DropFullTextIndexStatement _:
                case ReconfigureStatement _:
                    // The label comes from the type name, so BackupStatement reads BACKUP and
                    // CreateFullTextIndexStatement reads CREATE FULLTEXT.
                    return $"{KindName(statement)}: not allowed inside a transaction";

                default:
                    return null;
            }
        }

        private sealed class Visitor : TSqlFragmentVisitor
        {
            private readonly List<string> _kinds;

            public Visitor(List<string> kinds) => _kinds = kinds;

            public override void Visit(TSqlStatement node)
            {
                // Nested statements are visited as well, so an IF or a BEGIN...END yields null
                // while the statements inside it are still classified.
                var kind = Classify(node);
                if (kind != null && !_kinds.Contains(kind))
                    _kinds.Add(kind);
            }
        }

        /// <summary>
        /// What this statement changes, in the words the report uses, or
        /// null if it changes nothing (control flow, DECLARE, SET, ...).
        /// "Scratch" objects are session-local ones a script can only see
        /// its own work in: a #temp table or a @table variable.
        /// </summary>
        private static string Classify(TSqlStatement statement)
        {
            switch (statement)
            {
                // Only a SELECT without INTO is read-only. Case order matters here: the plain
                // SelectStatement case further down gets the SELECT INTO ones.
                case SelectStatement sel when sel.Into == null:
                case DeclareVariableStatement _:
                case SetVariableStatement _:
                case DeclareTableVariableStatement _:
                case PrintStatement _:
                case ReturnStatement _:
                case BreakStatement _:
                case ContinueStatement _:
                case GoToStatement _:
                case LabelStatement _:
                case WaitForStatement _:
                case ThrowStatement _:
                case RaiseErrorStatement _:
                case UseStatement _:
                case BeginEndBlockStatement _:
                case IfStatement _:
                case WhileStatement _:
                case TryCatchStatement _:
                case SetOnOffStatement _:
                case SetRowCountStatement _:
                case SetTransactionIsolationLevelStatement _:
                case SetCommandStatement _:
                case SetTextSizeStatement _:
                case SetErrorLevelStatement _:
                case DeclareCursorStatement _:
                case OpenCursorStatement _:
                case FetchCursorStatement _:
                case CloseCursorStatement _:
                case DeallocateCursorStatement _:
                // Transaction statements change no data themselves. TransactionBlockers reports
                // them.
                case BeginTransactionStatement _:
                case CommitTransactionStatement _:
                case RollbackTransactionStatement _:
                case SaveTransactionStatement _:
                    return null;

                case SelectStatement sel:
                    return IsScratch(sel.Into) ? null : "SELECT INTO";
                case InsertStatement ins:
                    return IsScratch(ins.InsertSpecification?.Target) ? null : "INSERT";
                case UpdateStatement upd:
                    return IsScratch(upd.UpdateSpecification?.Target) ? null : "UPDATE";
                case DeleteStatement del:
                    return IsScratch(del.DeleteSpecification?.Target) ? null : "DELETE";
                case MergeStatement mrg:
                    return IsScratch(mrg.MergeSpecification?.Target) ? null : "MERGE";
                case TruncateTableStatement trn:
                    return IsScratch(trn.TableName) ? null : "TRUNCATE TABLE";
                case CreateTableStatement crt:
                    return IsScratch(crt.SchemaObjectName) ? null : "CREATE TABLE";
                case DropTableStatement drp:
                    // Reported when there are no objects, or when any one of them is not scratch.
                    // DROP TABLE #a, dbo.t is still a DROP TABLE.
                    return drp.Objects.Count == 0 || !drp.Objects.All(IsScratch) ? "DROP TABLE" : null;
                case ExecuteStatement _:
                    // EXEC is always reported, since what it runs can't be seen from here.
                    return "EXEC";
                default:
                    // Anything not listed above falls back to its type name, so statements added
                    // later get a kind instead of being missed.
                    return KindName(statement);
            }
        }

        /// <summary>
        /// A null target, or any kind other than a table variable or a named table, counts as not
        /// scratch, so the change is reported.
        /// </summary>
        private static bool IsScratch(TableReference target)
        {
            switch (target)
            {
                case VariableTableReference _:
                    return true; // a table variable, only ever a local
                case NamedTableReference named:
                    return IsScratch(named.SchemaObject);
                default:
                    return false;
            }
        }

        private static bool IsScratch(SchemaObjectName name)
        {
            // #temp and ##global temp tables both start with #.
            return name != null && (name.BaseIdentifier?.Value?.StartsWith("#") ?? false);
        }

        /// <summary>
        /// The statement's kind as someone reading SQL would say it:
        /// dropping the Statement suffix and spacing out the first words of
        /// what is left, so CreateProcedureStatement is CREATE PROCEDURE.
        /// </summary>
        private static string KindName(TSqlStatement statement)
        {
            var name = statement.GetType().Name;
            if (name.EndsWith("Statement"))
                name = name.Substring(0, name.Length - "Statement".Length);

            // This keeps FullText as one word, so the split makes FULLTEXT and not FULL TEXT.
            name = name.Replace("FullText", "Fulltext");
            // Splits at each lowercase-to-uppercase change: CreateProcedure becomes Create and
            // Procedure.
            var words = Regex.Split(name, "(?<=[a-z])(?=[A-Z])");

            // CREATE OR ALTER keeps the object it applies to, so
            // CreateOrAlterProcedure is CREATE OR ALTER PROCEDURE.
            var take = words.Length >= 4 && words[1] == "Or" ? 4 : 2;
            // Only the first two words are kept, so a longer name like AlterTableAddTableElement
            // reads ALTER TABLE.
            return string.Join(" ", words.Take(take)).ToUpperInvariant();
        }
    }
}
