using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace EvraTor.Qualify
{
    /// <summary>
    /// Writes the column qualifiers a query leaves out, with the owner taken from the query itself.
    ///
    /// <para>
    /// The statement is parsed, and each unqualified column reference is given the table that the
    /// query's own FROM says it belongs to. A column is qualified only when every source in its scope
    /// has known columns and exactly one of them has that name.
    /// </para>
    ///
    /// <para>
    /// A named source without an alias gets one, and the qualifiers already written for it are
    /// rewritten to that alias.
    /// </para>
    ///
    /// <para>
    /// Where any of that does not hold, the column is left alone and counted as left, and the result
    /// says how many. A reference that cannot be decided from the query never gets a guess.
    /// </para>
    ///
    /// <para>
    /// The result is re-parsed after the edits are applied, and a result that does not parse is
    /// discarded rather than returned.
    /// </para>
    /// </summary>
    internal static class ColumnQualifier
    {
        public static ColumnQualifierResult Qualify(
            string sql,
            Func<QualifierTableName, IReadOnlyCollection<string>> getColumns)
        {
            // Empty or blank input succeeds unchanged, with every count at zero, and getColumns is
            // never called.
            if (string.IsNullOrWhiteSpace(sql))
                return new ColumnQualifierResult { Success = true, Sql = sql };

            var fragment = Parse(sql, out var errors);
            if (errors.Count > 0)
                return Fail($"the SQL does not parse (line {errors[0].Line}: {errors[0].Message})");

            // A null callback is treated as one that knows no source. Every lookup then yields
            // null columns, so no bare name is qualified, and every missing alias is still added.
            var walker = new Walker(getColumns ?? (_ => null));
            fragment.Accept(walker);

            string result = Apply(sql, walker.Edits);
            if (result == null)
                return Fail("two edits overlapped, so nothing was changed");

            // The edits are built from fragment offsets in the original text. Re-parsing is the
            // one check that the text they produce together is still valid.
            Parse(result, out var resultErrors);
            if (resultErrors.Count > 0)
                return Fail($"the result would not parse (line {resultErrors[0].Line}: {resultErrors[0].Message}), so nothing was changed");

            return new ColumnQualifierResult
            {
                Success = true,
                Sql = result,
                TablesAliased = walker.TablesAliased,
                ColumnsQualified = walker.ColumnsQualified,
                ColumnsLeft = walker.ColumnsLeft,
            };
        }

        private static ColumnQualifierResult Fail(string message) =>
            new ColumnQualifierResult { Success = false, ErrorMessage = message };

        /// <summary>
        /// Replaces a <c>*</c> in a SELECT list with the columns its source provides, qualified by the
        /// source each one comes from.
        ///
        /// <para>
        /// Only a <c>*</c> whose end is at <paramref name="caretOffset"/> and that stands in a SELECT
        /// list is a candidate. A <c>*</c> whose columns are not known, or one that is qualified by a
        /// table that is not in the FROM, is left as it is. A qualified star is expanded from
        /// <i>its own</i> table only.
        /// </para>
        /// </summary>
        /// <param name="sql">The statement, as the editor has it.</param>
        /// <param name="caretOffset">The caret, as an offset into <paramref name="sql"/>.</param>
        /// <param name="getColumns">
        /// The columns of one named source, in the database's own order and case, or null when that source
        /// is not one this can read; the same callback <see cref="Qualify"/> takes.
        /// </param>
        /// <param name="layout">How the expanded column list is laid out; a default layout when null.</param>
        public static StarExpansionResult ExpandStar(
            string sql,
            int caretOffset,
            Func<QualifierTableName, IReadOnlyCollection<string>> getColumns,
            StarListLayout layout)
        {
            StarExpansionResult Failed(string message) =>
                new StarExpansionResult { Success = false, ErrorMessage = message };

            if (string.IsNullOrWhiteSpace(sql))
                return Failed("there is no SQL here");

            var fragment = Parse(sql, out var errors);
            if (errors.Count > 0)
            {
                var notParsed = Failed($"the SQL does not parse (line {errors[0].Line}: {errors[0].Message})");
                // DidNotParse lets a caller tell SQL that does not parse apart from a star that
                // cannot be expanded.
                notParsed.DidNotParse = true;
                return notParsed;
            }

            var match = StarFinder.Find(fragment, caretOffset);
            if (match == null) return Failed("the cursor is not after a * in a SELECT list");

            // The star and its specification are found before the walk. The walker therefore
            // knows, while building each scope, which tables alone may get an alias.
            var walker = new Walker(getColumns ?? (_ => null), new StarTarget(match.Value.Star, match.Value.Spec,
                layout ?? new StarListLayout()));
            fragment.Accept(walker);

            // Failure is checked first because Expand sets it and returns without adding an edit.
            if (walker.Failure != null) return Failed(walker.Failure);
            if (walker.Expansion == null) return Failed("the * could not be expanded");

            string result = Apply(sql, walker.Edits);
            if (result == null) return Failed("two edits overlapped, so nothing was changed");

            Parse(result, out var resultErrors);
            if (resultErrors.Count > 0) return Failed($"the result would not parse (line {resultErrors[0].Line}: {resultErrors[0].Message}), so nothing was changed");

            var expansion = walker.Expansion;
            // Only edits that start before the star move its position in the result. Example: an
            // alias " t" inserted at 14 and a star at 30 give a growth of 2, so the list ends at
            // 32 plus the length of its text.
            int growth = walker.Edits.Where(e => e.Start < expansion.Start)
                               .Sum(e => e.Text.Length - e.Length);
            return new StarExpansionResult
            {
                Success = true,
                Sql = result,
                Edits = walker.Edits.Select(e => (e.Start, e.Length, e.Text)).ToList(),
                ExpansionEnd = expansion.Start + growth + expansion.Text.Length,
                ColumnsExpanded = walker.ColumnsExpanded,
                TablesAliased = walker.TablesAliased,
            };
        }

        private static TSqlFragment Parse(string sql, out IList<ParseError> errors)
        {
            // The true argument turns on quoted identifiers, so text in double quotes parses as an
            // identifier and not as a string.
            var parser = new TSql170Parser(true);
            using (var reader = new StringReader(sql))
                return parser.Parse(reader, out errors);
        }

        /// <summary>
        /// Applies the edits from the end of the text backwards, so that each one still finds the
        /// offsets it was made for. Null when two of them overlap.
        /// </summary>
        private static string Apply(string sql, List<Edit> edits)
        {
            var builder = new StringBuilder(sql);
            int limit = int.MaxValue;
            // Edits are applied from the highest start down; for equal starts the longer one goes
            // first. Example: a replacement at 10 of length 4 goes before an insertion at 10 of
            // length 0, so the insertion ends up in front of the new text.
            foreach (var edit in edits.OrderByDescending(e => e.Start).ThenByDescending(e => e.Length))
            {
                // The limit is the start of the edit applied just before, which lies further
                // right. An edit that reaches past that start would cut into text already
                // replaced. Two insertions at one offset still pass, because each ends exactly at
                // the limit.
                if (edit.Start + edit.Length > limit)
                    return null;
                builder.Remove(edit.Start, edit.Length).Insert(edit.Start, edit.Text);
                limit = edit.Start;
            }
            return builder.ToString();
        }

        /// <summary>To expand the * that ends at <c>StartOffset + FragmentLength == CaretOffset</c>.</summary>
        private sealed class StarTarget
        {
            public StarTarget(SelectStarExpression star, QuerySpecification spec, StarListLayout layout)
            {
                Star = star;
                Spec = spec;
                Layout = layout;
            }

            public SelectStarExpression Star { get; }
            public QuerySpecification Spec { get; }
            public StarListLayout Layout { get; }
        }

        /// <summary>
        /// Finds the <c>*</c> whose end reaches the caret and the SELECT whose select list it is in,
        /// without changing anything, so that a star which cannot be replaced is left exactly as typed.
        /// </summary>
        private sealed class StarFinder : TSqlFragmentVisitor
        {
            public StarFinder(int caret) => _caret = caret;

            public static (SelectStarExpression Star, QuerySpecification Spec)? Find(TSqlFragment fragment,
                int caret)
            {
                var finder = new StarFinder(caret);
                fragment.Accept(finder);
                return finder._found;
            }

            public override void ExplicitVisit(QuerySpecification node)
            {
                // A stack, so that the specification recorded is the innermost one around the
                // star.
                _specs.Push(node);
                base.ExplicitVisit(node);
                _specs.Pop();
            }

            public override void Visit(SelectStarExpression node)
            {
                // A star matches only when its end falls exactly on the caret. A star outside any
                // specification has no SELECT list, so it is never a match. When stars are nested,
                // the last one visited wins.
                if (node.StartOffset + node.FragmentLength == _caret && _specs.Count > 0)
                    _found = (node, _specs.Peek());
            }

            private readonly int _caret;
            private readonly Stack<QuerySpecification> _specs = new Stack<QuerySpecification>();
            private (SelectStarExpression, QuerySpecification)? _found;
        }

        private sealed class Edit
        {
            public Edit(int start, int length, string text) { Start = start; Length = length; Text = text; }
            public int Start { get; }
            public int Length { get; }
            public string Text { get; }
        }

        private sealed class ScopeTable
        {
            /// <summary>The table or function as named in the query; null for any other source.</summary>
            public SchemaObjectName Object;

            /// <summary>The alias the query gives the source, if it gives one.</summary>
            public string ExistingAlias;

            /// <summary>The name the query exposes the source by: its alias, else its own name.</summary>
            public string ExposedName;

            /// <summary>The alias added here, if one was.</summary>
            public string NewAlias;

            /// <summary>The fragment an added alias is written after; null where none may be added.</summary>
            public TSqlFragment AliasAfter;

            /// <summary>
            /// The column names the source provides: its table's columns in declared order, or a
            /// definition's or a subquery's output list. Null when they cannot be known, which stops
            /// <c>SELECT *</c> from being replaced rather than guessing.
            /// </summary>
            public ColumnSet Columns;

            /// <summary>
            /// What a column of this source is qualified with: the alias added here, else the exposed
            /// name, quoted where it needs to be. Null for a source that has no name.
            /// </summary>
            public string ReferenceText { get { return NewAlias != null ? NewAlias : ExposedName != null ? IntelliSense.SqlIdentifierQuoting.QuoteObjectIfNeeded(ExposedName) : (string)null; } }

            /// <summary>What the query calls this table: its alias, else its name.</summary>
            public string VisibleName { get { return NewAlias != null ? NewAlias : ExposedName; } }
        }

        /// <summary>
        /// The columns one name provides: matching is case-insensitive because SQL identifiers are, but
        /// the set remembers the arriving order and spelling.
        ///
        /// That order is what lets <c>SELECT *</c> be replaced with the columns it stands for: the same
        /// set that answers "is this bare name a column here" says what <c>*</c> stands for, so the two
        /// answers come from one place and cannot disagree.
        /// </summary>
        private sealed class ColumnSet : HashSet<string>
        {
            public ColumnSet() : base(StringComparer.OrdinalIgnoreCase) { }

            public List<string> Ordered { get; } = new List<string>();
        }

        /// <summary>
        /// One query specification's view of its own FROM, linked to the scopes it is nested in.
        /// </summary>
        private sealed class Scope
        {
            public Scope Parent;
            public QuerySpecification Spec;
            public readonly List<ScopeTable> Tables = new List<ScopeTable>();

            /// <summary>
            /// Column aliases of the select list: legal in ORDER BY and nowhere a FROM column would be.
            /// </summary>
            public readonly HashSet<string> SelectAliases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// True while the walk is inside this specification's ORDER BY, which resolves a name either
            /// as a column of the FROM or as one of this select list's own output columns.
            /// </summary>
            public bool InOrderBy;
        }

        private sealed class Walker : TSqlFragmentVisitor
        {
            public Walker(Func<QualifierTableName, IReadOnlyCollection<string>> getColumns, StarTarget star = null)
            {
                _getColumns = getColumns;
                _star = star;
            }

            public List<Edit> Edits { get; } = new List<Edit>();
            public int TablesAliased { get; private set; }
            public int ColumnsQualified { get; private set; }
            public int ColumnsLeft { get; private set; }
            public int ColumnsExpanded { get; private set; }

            // the edit that replaced the star; null for a qualifier pass
            public Edit Expansion { get; private set; }

            // why the star could not be expanded
            public string Failure { get; private set; }

            public override void ExplicitVisit(SelectStatement node) =>
                InStatement(node, () => base.ExplicitVisit(node));

            public override void ExplicitVisit(InsertStatement node) =>
                InStatement(node, () => base.ExplicitVisit(node));

            public override void ExplicitVisit(UpdateStatement node) =>
                InStatement(node, () => base.ExplicitVisit(node));

            public override void ExplicitVisit(DeleteStatement node) =>
                InStatement(node, () => base.ExplicitVisit(node));

            public override void ExplicitVisit(MergeStatement node) =>
                InStatement(node, () => base.ExplicitVisit(node));

            /// <summary>
            /// Gives the statement its own WITH list for as long as it is being walked, so a CTE body can
            /// be resolved against the CTEs it is declared beside and a later statement can never see an
            /// earlier one's. The names the statement already uses are collected before anything is
            /// walked, so no alias made for it repeats one.
            /// </summary>
            private void InStatement(StatementWithCtesAndXmlNamespaces node, Action visit)
            {
                var prior = _ctes;
                var priorNames = _statementNames;
                // Each statement starts with an empty CTE map. A CTE from one statement of a batch
                // can then never resolve a table name in the next.
                _ctes = new Dictionary<string, CommonTableExpression>(StringComparer.OrdinalIgnoreCase);

                foreach (var cte in node.WithCtesAndXmlNamespaces?.CommonTableExpressions ?? Enumerable.Empty<CommonTableExpression>())
                {
                    string name = cte.ExpressionName?.Value;
                    if (name != null)
                        _ctes[name] = cte;
                }

                _statementNames = NameCollector.Collect(node);
                visit();
                _ctes = prior;
                _statementNames = priorNames;
            }

            public override void ExplicitVisit(CommonTableExpression node)
            {
                // A CTE body has its own scope: nothing of the query around it is visible to it, and
                // its outermost specification starts its own set of taken names.
                var priorSpec = _current;
                int priorDepth = _depth;
                var priorTaken = _taken;
                // The CTE body starts with no scope, so outer tables are never searched. Depth 0
                // makes its first specification build a fresh set of taken names.
                _current = null;
                _depth = 0;
                base.ExplicitVisit(node);
                _current = priorSpec;
                _depth = priorDepth;
                _taken = priorTaken;
            }

            public override void ExplicitVisit(QuerySpecification node)
            {
                // The outermost specification owns the set of taken names, seeded with every name the
                // statement and the specification use; nested specifications share it, so an alias
                // added anywhere in the query is unique across it.
                bool root = _depth == 0;
                var priorTaken = _taken;
                // Only depth 0 creates the set. Subqueries add their aliases to the same set, so
                // an alias made in a subquery cannot repeat one made outside it.
                if (root)
                {
                    _taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    if (_statementNames != null)
                        _taken.UnionWith(_statementNames);
                    _taken.UnionWith(NameCollector.Collect(node));
                }

                _depth++;
                var parent = _current;
                // The scope is built, and its aliases added, before base visits the columns.
                // RewriteQualifier and QualifyBare depend on NewAlias already being set.
                _current = BuildScope(node, parent);
                base.ExplicitVisit(node);
                _current = parent;
                _depth--;
                if (root)
                    _taken = priorTaken;
            }

            public override void ExplicitVisit(QueryDerivedTable node)
            {
                // a derived table cannot see the FROM it stands in, so its query is walked from the
                // scope above; only one on the right of APPLY may read the tables to its left, and it
                // keeps the current scope
                bool lateral = _lateral.Contains(node);
                var priorSpec = _current;
                if (!lateral)
                    _current = _current?.Parent;
                base.ExplicitVisit(node);
                _current = priorSpec;
            }

            public override void ExplicitVisit(BinaryQueryExpression node)
            {
                // These ORDER BY clauses are recorded before base walks them, so the OrderByClause
                // visit knows to clear the scope for them.
                if (node.OrderByClause != null)
                    _setOrderBys.Add(node.OrderByClause);
                base.ExplicitVisit(node);
            }

            public override void ExplicitVisit(QueryParenthesisExpression node)
            {
                if (node.OrderByClause != null)
                    _setOrderBys.Add(node.OrderByClause);
                base.ExplicitVisit(node);
            }

            public override void ExplicitVisit(OrderByClause node)
            {
                // the ORDER BY of this specification may name a SELECT alias as well as a column; one
                // that closes a set operation or a parenthesized query belongs to no single
                // specification, so it is walked with no scope at all; everything else keeps the
                // current scope.
                if (_current != null && node == _current.Spec.OrderByClause)
                {
                    _current.InOrderBy = true;
                    base.ExplicitVisit(node);
                    _current.InOrderBy = false;
                }
                else if (_setOrderBys.Contains(node))
                {
                    var priorSpec = _current;
                    _current = null;
                    base.ExplicitVisit(node);
                    _current = priorSpec;
                }
                else
                    base.ExplicitVisit(node);
            }

            public override void ExplicitVisit(FunctionCall node)
            {
                // DATEPART(year, d) names the unit as a bare word, which comes out as an ordinary
                // one-part column reference, so it is marked here, where the function is known, for
                // the column visit to step over.
                if (DatePartFunctions.Contains(node.FunctionName?.Value ?? "")
                    && node.Parameters.Count > 0
                    && node.Parameters[0] is ColumnReferenceExpression unit
                    && unit.MultiPartIdentifier is MultiPartIdentifier unitName && unitName.Count == 1)
                {
                    _skip.Add(unit);
                }
                base.ExplicitVisit(node);
            }

            public override void ExplicitVisit(FullTextTableReference node)
            {
                // the columns listed for CONTAINSTABLE / FREETEXTTABLE belong to the table named as
                // its first argument and are left as written
                _skip.UnionWith(node.Columns);
                base.ExplicitVisit(node);
            }

            public override void ExplicitVisit(SemanticTableReference node)
            {
                // SEMANTICSIMILARITYTABLE's column list names one table's own columns, the same way
                _skip.UnionWith(node.Columns);
                base.ExplicitVisit(node);
            }

            public override void ExplicitVisit(FullTextPredicate node)
            {
                // CONTAINS and FREETEXT name their columns the same way, and they are left as written too
                _skip.UnionWith(node.Columns);
                base.ExplicitVisit(node);
            }

            public override void ExplicitVisit(ColumnReferenceExpression node)
            {
                // While expanding a star, bare columns are left as written; only qualifiers of a table
                // that gains an alias are rewritten.
                if (_star != null && node.MultiPartIdentifier?.Count == 1)
                {
                    base.ExplicitVisit(node);
                    return;
                }

                // Only regular columns are handled. Pseudo-columns and similar kinds keep their
                // text.
                if (_current != null && node.ColumnType == ColumnType.Regular
                    && node.MultiPartIdentifier?.Count > 0 && !_skip.Contains(node))
                {
                    IList<Identifier> ids = node.MultiPartIdentifier.Identifiers;
                    if (ids.Count == 1)
                        QualifyBare(ids[0]);
                    else
                        RewriteQualifier(ids, ids.Count - 1);
                }
                base.ExplicitVisit(node);
            }

            public override void ExplicitVisit(SelectStarExpression node)
            {
                // The target star is replaced as a whole, and base is not visited, so its
                // qualifier is never rewritten too; otherwise the two edits would overlap.
                if (_star != null && node == _star.Star)
                {
                    Expand(node);
                    return;
                }
                if (_current != null && node.Qualifier?.Count > 0)
                    RewriteQualifier(node.Qualifier.Identifiers, node.Qualifier.Count);
                base.ExplicitVisit(node);
            }

            /// <summary>
            /// Replaces the star with the columns of the table it means, qualified exactly as this query
            /// names that table: its alias when it has one, else the name it is written by. The edit
            /// covers the star and nothing else.
            /// </summary>
            private void Expand(SelectStarExpression node)
            {
                var tables = StarTables(_current, node);
                if (tables == null || tables.Count == 0)
                {
                    // Null from StarTables means either no scope or an ambiguous qualifier. Both
                    // are reported as the qualifier not being a table in the FROM.
                    Failure = node.Qualifier?.Count > 0
                        ? string.Join(".", node.Qualifier.Identifiers.Select(i => i.Value)) + " is not a table in this FROM"
                        : "this SELECT has no FROM";
                    return;
                }

                var columns = new List<string>();
                foreach (var table in tables)
                {
                    string name = table.ExposedName ?? table.Object?.BaseIdentifier?.Value ?? "a source in the FROM";
                    // One unknown source fails the whole expansion; a partial column list is never
                    // written.
                    if (table.Columns == null) { Failure = $"the columns of {name} are not known"; return; }
                    if (table.ReferenceText == null) { Failure = $"{name} has no alias to put in front of its columns"; return; }

                    columns.AddRange(table.Columns.Ordered.Select(c =>
                        table.ReferenceText + "." + IntelliSense.SqlIdentifierQuoting.QuoteIfNeeded(c)));
                }

                Expansion = new Edit(node.StartOffset, node.FragmentLength, _star.Layout.Join(columns));
                Edits.Add(Expansion);
                // This is the total for all expanded tables. An unqualified star counts every
                // source in the FROM.
                ColumnsExpanded = columns.Count;
            }

            private static List<ScopeTable> StarTables(Scope scope, SelectStarExpression node)
            {
                if (scope == null)
                    return null;
                if (!(node.Qualifier?.Count > 0))
                    return scope.Tables;
                var qualifier = node.Qualifier.Identifiers.Select(i => i.Value).ToList();
                var matches = scope.Tables.Where(t => QualifierMatches(t, qualifier)).ToList();

                // Two tables sharing an exposed name leave the star with nothing it can mean: taking
                // the first here would replace it with a list the user never asked for.
                return matches.Count > 1 ? null : matches;
            }

            /// <summary>
            /// Rewrites a qualifier that names a table which has been given an alias here to that alias,
            /// as one edit over the whole qualifier. A qualifier that matches more than one table in a
            /// scope is left alone.
            /// </summary>
            private void RewriteQualifier(IList<Identifier> ids, int qualifierCount)
            {
                var qualifier = ids.Take(qualifierCount).Select(i => i.Value).ToList();
                for (Scope s = _current; s != null; s = s.Parent)
                {
                    var matches = s.Tables.Where(t => QualifierMatches(t, qualifier)).ToList();
                    // An ambiguous qualifier ends the search here and does not look outward, since
                    // an outer scope cannot be what it means.
                    if (matches.Count > 1)
                        return;
                    if (matches.Count > 0)
                    {
                        string alias = matches[0].NewAlias;
                        if (alias != null)
                        {
                            var last = ids[qualifierCount - 1];
                            int start = ids[0].StartOffset;
                            // The edit covers the whole qualifier, from its first part to the end
                            // of its last. Example: dbo.Orders.Id with the alias o becomes o.Id.
                            Edits.Add(new Edit(start, last.StartOffset + last.FragmentLength - start, alias));
                        }
                        return;
                    }
                }
            }

            /// <summary>
            /// A bare column belongs to the innermost scope that has it, and is qualified only when it
            /// belongs to exactly one table there. A scope whose columns could not be determined ends
            /// the search rather than passing it outward.
            /// </summary>
            private void QualifyBare(Identifier column)
            {
                string name = column.Value;

                // A select-list alias named in ORDER BY is the output column, not a column of the FROM,
                // so it is left as written.
                if (_current.InOrderBy && _current.SelectAliases.Contains(name))
                {
                    ColumnsLeft++;
                    return;
                }

                for (Scope s = _current; s != null; s = s.Parent)
                {
                    // a scope with a source whose columns are not known cannot say whether the name is
                    // its own, so the search stops there
                    if (s.Tables.Any(t => t.Columns == null))
                        break;
                    var matches = s.Tables.Where(t => t.Columns.Contains(name)).ToList();
                    // Two sources with the name make it ambiguous. This also stops the outer
                    // scopes, since the innermost match is the one that binds.
                    if (matches.Count > 1)
                        break;
                    if (matches.Count > 0)
                    {
                        var table = matches[0];
                        // a source with no name to write, or one whose name a nearer scope reuses,
                        // cannot qualify the column
                        if (table.ReferenceText == null || IsShadowed(table.VisibleName, s))
                            break;

                        // the qualifier is inserted in front of the name
                        Edits.Add(new Edit(column.StartOffset, 0, table.ReferenceText + "."));
                        ColumnsQualified++;
                        return;
                    }
                }
                ColumnsLeft++;
            }

            /// <summary>
            /// A nearer scope that has a source of the same visible name would take the qualifier for
            /// itself, so qualifying through it would name the wrong table even when this one is the
            /// match. The owning scope itself is not checked.
            /// </summary>
            private bool IsShadowed(string name, Scope owningScope)
            {
                // Scopes are checked from the current one out to the owner, owner excluded. A
                // source in between with the same visible name would catch the qualifier.
                for (Scope s = _current; s != null && s != owningScope; s = s.Parent)
                    if (s.Tables.Any(t => string.Equals(t.VisibleName, name, StringComparison.OrdinalIgnoreCase)))
                        return true;
                return false;
            }

            /// <summary>
            /// Whether a qualifier names this source. A source with an alias, or one without a schema
            /// object, matches only a one-part qualifier equal to its exposed name. A named table matches
            /// a qualifier whose last part is its name and whose other parts agree with the database and
            /// schema written for it, where it wrote any.
            /// </summary>
            private static bool QualifierMatches(ScopeTable table, List<string> qualifier)
            {
                // An alias hides the object's name, so only a one-part alias matches.
                if (table.ExistingAlias != null || table.Object == null)
                    return qualifier.Count == 1
                        && string.Equals(qualifier[0], table.ExposedName, StringComparison.OrdinalIgnoreCase);

                var written = new[]
                {
                    table.Object.DatabaseIdentifier?.Value,
                    table.Object.SchemaIdentifier?.Value,
                    table.Object.BaseIdentifier?.Value,
                };
                // Server parts are not in written, so a four-part qualifier never matches.
                if (qualifier.Count > written.Length)
                    return false;

                for (int i = 0; i < qualifier.Count; i++)
                {
                    string right = written[written.Length - 1 - i];
                    string left = qualifier[qualifier.Count - 1 - i];
                    // Parts are compared right to left. The base name must always match; a
                    // database or schema part must match only where the query wrote one. Example:
                    // Orders and dbo.Orders both match dbo.Orders, but x.Orders does not.
                    if (i == 0 ? !string.Equals(right, left, StringComparison.OrdinalIgnoreCase)
                               : right != null && !string.Equals(right, left, StringComparison.OrdinalIgnoreCase))
                        return false;
                }
                return true;
            }

            private Scope BuildScope(QuerySpecification spec, Scope parent)
            {
                var scope = new Scope { Parent = parent, Spec = spec };
                foreach (var item in spec.SelectElements.OfType<SelectScalarExpression>())
                {
                    string alias = item.ColumnName?.Value;
                    if (alias != null)
                        scope.SelectAliases.Add(alias);
                }

                foreach (var reference in spec.FromClause?.TableReferences ?? Enumerable.Empty<TableReference>())
                    Collect(reference, scope.Tables);

                // When a star is being expanded, only the tables it stands for get an alias; a
                // qualifier pass gives one to every table that can take one.
                var matched = _star == null ? scope.Tables
                    : spec != _star.Spec ? new List<ScopeTable>()
                    : StarTables(scope, _star.Star) ?? new List<ScopeTable>();

                // aliases are added while the scope is built, before any column in it is visited
                foreach (var table in scope.Tables)
                    if (table.AliasAfter != null && table.ExistingAlias == null && matched.Contains(table))
                        AddAlias(table, table.AliasAfter);
                return scope;
            }

            private void Collect(TableReference reference, List<ScopeTable> tables)
            {
                switch (reference)
                {
                    // the right side of APPLY may read the tables to its left
                    case UnqualifiedJoin applyJoin
                            when applyJoin.UnqualifiedJoinType == UnqualifiedJoinType.CrossApply
                                || applyJoin.UnqualifiedJoinType == UnqualifiedJoinType.OuterApply:
                        Collect(applyJoin.FirstTableReference, tables);
                        // Recorded before the right side is collected, so that its later visit
                        // keeps the current scope and sees the tables on the left.
                        if (applyJoin.SecondTableReference is QueryDerivedTable lateralDerived)
                            _lateral.Add(lateralDerived);
                        // The lateral table joins the same list as the left side, so the outer
                        // FROM sees both.
                        Collect(applyJoin.SecondTableReference, tables);
                        break;

                    // a join contributes the tables of both its sides; the join node itself does not
                    case JoinTableReference join:
                        Collect(join.FirstTableReference, tables);
                        Collect(join.SecondTableReference, tables);
                        break;

                    case JoinParenthesisTableReference paren:
                        Collect(paren.Join, tables);
                        break;

                    case NamedTableReference named when named.SchemaObject?.BaseIdentifier != null:
                        // the exposed name is the alias, else the table's own name without its schema
                        tables.Add(new ScopeTable
                        {
                            Object = named.SchemaObject,
                            ExistingAlias = named.Alias?.Value,
                            ExposedName = named.Alias?.Value ?? named.SchemaObject.BaseIdentifier.Value,
                            Columns = ColumnsOf(named.SchemaObject),

                            // the alias goes after FOR SYSTEM_TIME when there is one, else after the name
                            AliasAfter = (TSqlFragment)named.TemporalClause ?? named.SchemaObject,
                        });
                        break;

                    // a table-valued function: a column list written after its alias is its output,
                    // else its columns are looked up by its name
                    case SchemaObjectFunctionTableReference schemaObjectFunction
                            when schemaObjectFunction.SchemaObject?.BaseIdentifier != null:
                        tables.Add(new ScopeTable
                        {
                            Object = schemaObjectFunction.SchemaObject,
                            ExistingAlias = schemaObjectFunction.Alias?.Value,
                            ExposedName = schemaObjectFunction.Alias?.Value
                                ?? schemaObjectFunction.SchemaObject.BaseIdentifier.Value,
                            Columns = schemaObjectFunction.Columns.Count > 0
                                ? NameSet(schemaObjectFunction.Columns.Select(c => c.Value))
                                : Lookup(schemaObjectFunction.SchemaObject),
                            AliasAfter = schemaObjectFunction,
                        });
                        break;

                    // a table variable's columns are asked for by the variable's name
                    case VariableTableReference variable when variable.Variable?.Name != null:
                        tables.Add(new ScopeTable
                        {
                            ExistingAlias = variable.Alias?.Value,
                            ExposedName = variable.Alias?.Value ?? variable.Variable.Name,
                            Columns = NameSet(_getColumns(
                                new QualifierTableName(null, null, null, variable.Variable.Name))),

                            // the alias goes after the variable
                            AliasAfter = variable.Variable,
                        });
                        break;

                    // a subquery exposes its column list, else the output names of its query
                    case QueryDerivedTable derived:
                        tables.Add(new ScopeTable
                        {
                            ExistingAlias = derived.Alias?.Value,
                            ExposedName = derived.Alias?.Value,
                            Columns = derived.Columns.Count > 0
                                ? NameSet(derived.Columns.Select(c => c.Value))
                                : OutputColumns(derived.QueryExpression),
                        });
                        break;

                    // a VALUES table's columns are known only from a column list written after its alias
                    case InlineDerivedTable inlined:
                        tables.Add(new ScopeTable
                        {
                            ExistingAlias = inlined.Alias?.Value,
                            ExposedName = inlined.Alias?.Value,
                            Columns = inlined.Columns.Count > 0
                                ? NameSet(inlined.Columns.Select(c => c.Value))
                                : null,
                        });
                        break;

                    // every other aliased source contributes only its alias: enough to match a qualifier
                    // with, never enough to decide a bare name for
                    case TableReferenceWithAlias named:
                        tables.Add(new ScopeTable { ExistingAlias = named.Alias?.Value, ExposedName = named.Alias?.Value });
                        break;

                    default:
                        // A source of unknown kind still counts, with null columns, so no bare
                        // name in this scope is ever guessed.
                        tables.Add(new ScopeTable());
                        break;
                }
            }

            private void AddAlias(ScopeTable table, TSqlFragment after)
            {
                // The new alias is made with every name taken in the query so far, then added to
                // that set before the next table is aliased.
                table.NewAlias = IntelliSense.JoinClauseBuilder.MakeAlias(table.ExposedName, _taken);
                _taken.Add(table.NewAlias);
                // The alias is inserted with a leading space directly after its anchor fragment,
                // which is the name, the FOR SYSTEM_TIME clause, the function call, or the
                // variable.
                Edits.Add(new Edit(after.StartOffset + after.FragmentLength, 0, " " + table.NewAlias));
                TablesAliased++;
            }

            /// <summary>
            /// The columns of a named table, resolving a one-part name that matches a CTE of the
            /// statement to that CTE's column list or output first. A CTE is preferred over a database
            /// object of the same name, which is what SQL Server itself does.
            /// </summary>
            private ColumnSet ColumnsOf(SchemaObjectName obj)
            {
                // Only a one-part name can be a CTE. Any schema, database or server part sends it
                // to the database lookup.
                if (obj.SchemaIdentifier == null
                    && obj.DatabaseIdentifier == null
                    && obj.ServerIdentifier == null
                    && _ctes.TryGetValue(obj.BaseIdentifier.Value, out var cte))
                {
                    return cte.Columns.Count > 0
                        ? NameSet(cte.Columns.Select(c => c.Value))
                        : OutputColumns(cte.QueryExpression);
                }

                return Lookup(obj);
            }

            private ColumnSet Lookup(SchemaObjectName obj) => NameSet(
                _getColumns(new QualifierTableName(
                    obj.ServerIdentifier?.Value,
                    obj.DatabaseIdentifier?.Value,
                    obj.SchemaIdentifier?.Value,
                    obj.BaseIdentifier.Value)));

            private static ColumnSet NameSet(IEnumerable<string> names)
            {
                if (names == null)
                    return null;

                var set = new ColumnSet();
                foreach (string name in names)
                    if (!string.IsNullOrEmpty(name) && set.Add(name))
                        set.Ordered.Add(name);
                // A source that yields no names counts as unknown, not as having none, so an empty
                // column list cannot let a bare name be claimed elsewhere.
                return set.Count > 0 ? set : null;
            }

            /// <summary>
            /// The output column names of a subquery or CTE body whose select list is fully named: each
            /// element has an alias or is a column reference. Any star, or an expression without an
            /// alias, means no name can be trusted, and null disables bare-name resolution and star
            /// replacement through the table rather than inventing columns.
            /// </summary>
            private static ColumnSet OutputColumns(QueryExpression query)
            {
                while (!(query is QuerySpecification))
                {
                    if (query is BinaryQueryExpression binary)
                        query = binary.FirstQueryExpression;
                    else
                        query = (query as QueryParenthesisExpression)?.QueryExpression;
                    if (query == null)
                        return null;
                }

                var spec = (QuerySpecification)query;
                var names = new List<string>();
                foreach (var element in spec.SelectElements)
                {
                    if (element is SelectStarExpression)
                        return null;
                    if (!(element is SelectScalarExpression scalar))
                        continue;

                    string name = scalar.ColumnName?.Value
                                  ?? (scalar.Expression as ColumnReferenceExpression)
                                      ?.MultiPartIdentifier?.Identifiers.LastOrDefault()?.Value;
                    if (string.IsNullOrEmpty(name))
                        return null;
                    names.Add(name);
                }
                return NameSet(names);
            }

            private readonly Func<QualifierTableName, IReadOnlyCollection<string>> _getColumns;
            private readonly StarTarget _star;
            private readonly HashSet<TSqlFragment> _skip = new HashSet<TSqlFragment>();
            private readonly HashSet<OrderByClause> _setOrderBys = new HashSet<OrderByClause>();
            private readonly HashSet<QueryDerivedTable> _lateral = new HashSet<QueryDerivedTable>();
            private Dictionary<string, CommonTableExpression> _ctes =
                new Dictionary<string, CommonTableExpression>(StringComparer.OrdinalIgnoreCase);
            private HashSet<string> _statementNames;
            private HashSet<string> _taken;
            private Scope _current;
            private int _depth;

            // From the T-SQL reference (date and time functions): the unit argument is a plain keyword, never a
            // column, so a bare (table-less) ColumnReferenceExpression occupying that slot is the disambiguation above
            private static readonly HashSet<string> DatePartFunctions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "DATEADD", "DATEDIFF", "DATEDIFF_BIG", "DATEPART", "DATENAME", "DATETRUNC", "DATE_BUCKET"
            };
        }

        /// <summary>
        /// Collects the names a fragment already uses for its sources: table and function names,
        /// aliases and CTE names, so that no alias made for the statement repeats one.
        /// </summary>
        private sealed class NameCollector : TSqlFragmentVisitor
        {
            public static HashSet<string> Collect(TSqlFragment fragment)
            {
                var collector = new NameCollector();
                fragment.Accept(collector);
                return collector._names;
            }

            /// <summary>
            /// The base names of tables and functions are taken as well, so a new alias never
            /// repeats a table name the query uses.
            /// </summary>
            public override void Visit(NamedTableReference node) => Add(node.SchemaObject?.BaseIdentifier?.Value);

            public override void Visit(SchemaObjectFunctionTableReference node) =>
                Add(node.SchemaObject?.BaseIdentifier?.Value);

            public override void Visit(TableReferenceWithAlias node) => Add(node.Alias?.Value);

            public override void Visit(CommonTableExpression node) => Add(node.ExpressionName?.Value);

            private void Add(string name)
            {
                if (!string.IsNullOrEmpty(name))
                    _names.Add(name);
            }

            private readonly HashSet<string> _names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
