/*
 * Splits the script into batches, parses each one, and walks every parsed batch with a Visitor.
 * The Visitor adds a finding for each UPDATE or DELETE whose specification has no WHERE clause.
 * Each finding carries its line in the whole script, plus the target text and the statement text,
 * both cut from the batch by offsets.
 */
using System.Collections.Generic;
using System.IO;
using EvraTor.ScriptCast;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace EvraTor.Safety
{
    /// <summary>
    /// Finds every UPDATE or DELETE with no WHERE, which would change every row of its table.
    /// Each batch is parsed on its own, so one that does not parse leaves the others checked.
    /// </summary>
    internal static class UnsafeDmlAnalyzer
    {
        public static UnsafeDmlResult Analyze(string script)
        {
            var result = new UnsafeDmlResult();
            if (string.IsNullOrWhiteSpace(script))
                return result;

            foreach (var batch in BatchSplitter.Split(script))
            {
                TSqlFragment fragment;
                IList<ParseError> errors;
                using (var reader = new StringReader(batch.Text))
                    fragment = new TSql170Parser(initialQuotedIdentifiers: true).Parse(reader, out errors);
                // A batch that fails to parse only sets ParseFailed; later batches are still
                // checked.
                if (errors.Count > 0 || fragment == null)
                {
                    result.ParseFailed = true;
                    continue;
                }
                // Every visitor adds to the same findings list in the result.
                fragment.Accept(new Visitor(result.Findings, batch));
            }
            return result;
        }

        private sealed class Visitor : TSqlFragmentVisitor
        {
            private readonly List<UnsafeDmlFinding> _findings;
            private readonly ScriptBatch _batch;

            public Visitor(List<UnsafeDmlFinding> findings, ScriptBatch batch)
            {
                _findings = findings;
                _batch = batch;
            }

            public override void ExplicitVisit(UpdateStatement node)
            {
                Check("UPDATE", node, node.UpdateSpecification.WhereClause, node.UpdateSpecification.Target);
                // Calling the base keeps the walk going into the statement's children.
                base.ExplicitVisit(node);
            }

            public override void ExplicitVisit(DeleteStatement node)
            {
                Check("DELETE", node, node.DeleteSpecification.WhereClause, node.DeleteSpecification.Target);
                base.ExplicitVisit(node);
            }

            private void Check(string kind, TSqlStatement node, WhereClause where, TableReference target)
            {
                // Any WHERE clause counts, whatever its condition.
                if (where != null)
                    return;
                // node.StartLine counts from the batch's first line.
                _findings.Add(new UnsafeDmlFinding
                {
                    Kind = kind,
                    Target = Text(target),
                    Line = _batch.StartLine + node.StartLine - 1,
                    Snippet = Text(node).Trim()
                });
            }

            /// <summary>
            /// Offsets are positions within the batch text, so the slice is taken from it; a null
            /// fragment or one without a position gives an empty string.
            /// </summary>
            private string Text(TSqlFragment fragment) =>
                fragment == null || fragment.StartOffset < 0 ? "" : _batch.Text.Substring(fragment.StartOffset, fragment.FragmentLength);
        }
    }
}
