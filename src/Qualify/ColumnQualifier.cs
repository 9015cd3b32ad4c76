using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace EvraTor.Qualify
{
    /// <summary>
    /// Adds the table's name, or an alias, in front of every column
    /// reference that is missing one, expands a SELECT * into its columns,
    /// and puts picked columns into GROUP BY, ORDER BY and PARTITION BY
    /// lists.
    ///
    /// The statement is parsed rather than searched with a regex, and a
    /// bare column is qualified with the table in its scope whose columns
    /// include it. A table the FROM gives no alias gets one the statement
    /// is not using. When the columns of a table in a scope are not known,
    /// or more than one table has the column, the reference is left as it
    /// was rather than guessed at.
    ///
    /// The ORDER BY of a UNION takes the columns of the union itself:
    /// neither operand is in scope for it, so it is left as written.
    /// </summary>
    internal static class ColumnQualifier
    {
        /// <summary>
        /// What the pick command puts at the caret so the list it is in can
        /// be found once the statement is parsed. It is replaced with the
        /// columns that were picked, so the name only has to be one no
        /// statement uses and one that still reads as a word.
        /// </summary>
        internal const string Placeholder = "SQLX_PICK_COLUMNS_7F3A";

        /// <summary>
        /// Returns the statement with every column it can place qualified. A
        /// statement that does not parse is returned unchanged with Success
        /// false, so a half-typed buffer is never damaged.
        ///
        /// getColumns is asked for the columns of each table a FROM names. A
        /// table whose columns it cannot return leaves the bare columns of
        /// its scope as written.
        /// </summary>
        public static ColumnQualifierResult Qualify(
            string sql,
            Func<QualifierTableName, IReadOnlyCollection<string>> getColumns)
        {
            // Empty or blank input is a success with the input returned.
            if (string.IsNullOrWhiteSpace(sql))
                return new ColumnQualifierResult { Success = true, Sql = sql };

            TSqlFragment fragment;
            IList<ParseError> parseErrors;
            fragment = Parse(sql, out parseErrors);

            if (parseErrors.Count > 0)
            {
                return Fail($"the SQL does not parse (line {parseErrors[0].Line}: " +
                            $"{parseErrors[0].Message})");
            }

            // With no getColumns every named table's columns are unknown. Tables still get aliases
            // and qualifiers are still rewritten, but nothing bare is qualified.
            Func<QualifierTableName, IReadOnlyCollection<string>> readColumns =
                getColumns ?? delegate(QualifierTableName _) { return null; };
            Walker walker = new Walker(readColumns);

            fragment.Accept(walker);

            string qualified = Apply(sql, walker.Edits);
            if (qualified == null)
                return Fail("two edits overlapped, so nothing was changed");

            // Every edit inserts an identifier at a place that was already an
            // expression, so what comes back should parse; if it does not,
            // that is worth stopping on rather than handing back.
            IList<ParseError> remainingErrors;
            // Only the errors are checked. The tree is not used.
            Parse(qualified, out remainingErrors);

            if (remainingErrors.Count > 0)
            {
                return Fail($"the result would not parse (line {remainingErrors[0].Line}: " +
                            $"{remainingErrors[0].Message}), so nothing was changed");
            }

            return new ColumnQualifierResult
            {
                Success = true,
                Sql = qualified,
                TablesAliased = walker.TablesAliased,
                ColumnsQualified = walker.ColumnsQualified,
                ColumnsLeft = walker.ColumnsLeft,
            };
        }

        private static ColumnQualifierResult Fail(string message)
        {
            return new ColumnQualifierResult { Success = false, ErrorMessage = message };
        }

        /// <summary>
        /// Replaces the * that ends at the caret with the columns of the
        /// tables its SELECT's FROM names, or of the one table its qualifier
        /// names, each written with the table's alias, or its own name when
        /// it has none. A table without an alias is given one the way
        /// Qualify gives it. getColumns is asked for a table's columns, and
        /// a star over a table whose columns are not known is left as it was.
        ///
        /// choose, when it is set, is given the columns in the order they
        /// were read, and the star is expanded to what it gives back, keeping
        /// only columns it was given. When it returns null or nothing, the
        /// picking counts as cancelled and the star is left as written.
        /// </summary>
        public static StarExpansionResult ExpandStar(
            string sql, int caretOffset,
            Func<QualifierTableName, IReadOnlyCollection<string>> getColumns,
            StarListLayout layout,
            Func<IReadOnlyList<StarColumn>, IReadOnlyList<StarColumn>> choose = null)
        {
            if (string.IsNullOrWhiteSpace(sql))
                return new StarExpansionResult { ErrorMessage = "there is no SQL here" };

            TSqlFragment fragment;
            IList<ParseError> parseErrors;
            fragment = Parse(sql, out parseErrors);

            if (parseErrors.Count > 0)
            {
                return new StarExpansionResult
                {
                    DidNotParse = true,
                    ErrorMessage = $"the SQL does not parse (line {parseErrors[0].Line}: " +
                                   $"{parseErrors[0].Message})",
                };
            }

            (SelectStarExpression Star, QuerySpecification Spec)? found =
                StarFinder.Find(fragment, caretOffset);

            if (found == null)
                return new StarExpansionResult
                { ErrorMessage = "the cursor is not after a * in a SELECT list" };

            Func<QualifierTableName, IReadOnlyCollection<string>> readColumns =
                getColumns ?? delegate(QualifierTableName _) { return null; };
            // Qualifier is taken from the star itself, so "t.*" expands only the tables t names.
            StarTarget target = new StarTarget(
                found.Value.Star, found.Value.Star.Qualifier?.Identifiers, found.Value.Spec,
                layout ?? new StarListLayout(), choose);
            Walker walker = new Walker(readColumns, target);

            fragment.Accept(walker);

            // Cancelling the picker is not a problem with the star, so it is
            // reported apart from one and keeps the * that was there.
            if (walker.Cancelled)
                return new StarExpansionResult
                { Success = false, Cancelled = true, ErrorMessage = "no columns were picked" };

            if (walker.Failure != null)
                return Failed(walker.Failure);

            if (walker.Expansion == null)
                return Failed("the * could not be expanded");

            // IndexOf compares references, so this finds the Expansion edit itself.
            return Finish(sql, walker,
                walker.Edits.Select(e => (e.Start, e.Length, e.Text)).ToList(),
                walker.Edits.IndexOf(walker.Expansion));

            StarExpansionResult Failed(string message)
            {
                return new StarExpansionResult { ErrorMessage = message };
            }
        }

        /// <summary>
        /// Finishes an expansion or a pick once its edit list is known: the
        /// edits are applied, the result is checked to parse again, and the
        /// offset where the inserted list ends in the new text is returned.
        /// </summary>
        private static StarExpansionResult Finish(
            string sql, Walker walker,
            List<(int Start, int Length, string Text)> edits, int expansion)
        {
            string expanded = Apply(sql, edits.Select(e => new Edit(e.Start, e.Length, e.Text)).ToList());
            if (expanded == null)
                return new StarExpansionResult { ErrorMessage = "two edits overlapped, so nothing was changed" };

            IList<ParseError> remainingErrors;
            Parse(expanded, out remainingErrors);

            if (remainingErrors.Count > 0)
                return new StarExpansionResult
                {
                    ErrorMessage = $"the result would not parse (line {remainingErrors[0].Line}: " +
                                   $"{remainingErrors[0].Message}), so nothing was changed",
                };

            (int Start, int Length, string Text) inserted = edits[expansion];
            // Only edits starting before the inserted list move its start. Edits after it, or at
            // the same start, do not. For example, an alias " a" added at 15 before a list of 4
            // characters written at 25 gives delta 2 and an end of 25+2+4=31.
            int delta = edits.Where(e => e.Start < inserted.Start)
                             .Sum(e => e.Text.Length - e.Length);

            return new StarExpansionResult
            {
                Success = true,
                Sql = expanded,
                Edits = edits,
                ExpansionEnd = inserted.Start + delta + inserted.Text.Length,
                ColumnsExpanded = walker.ColumnsExpanded,
                TablesAliased = walker.TablesAliased,
            };
        }

        /// <summary>
        /// Puts columns of the FROM of the SELECT around the caret into the
        /// GROUP BY, ORDER BY or PARTITION BY list the caret is in. The
        /// placeholder is put at the caret to find that list, and the picked
        /// columns are written at the caret. Columns the list already names
        /// are not offered again. The ORDER BY of a UNION has no FROM to take
        /// columns from and is refused.
        /// </summary>
        public static StarExpansionResult PickIntoList(
            string sql, int caretOffset,
            Func<QualifierTableName, IReadOnlyCollection<string>> getColumns,
            StarListLayout layout,
            Func<IReadOnlyList<StarColumn>, IReadOnlyList<StarColumn>> choose)
        {
            StarExpansionResult Failed(string message)
            {
                return new StarExpansionResult { ErrorMessage = message };
            }

            // A caret equal to sql.Length is allowed: the mark is then appended.
            if (string.IsNullOrWhiteSpace(sql) || caretOffset < 0 || caretOffset > sql.Length)
                return Failed("there is no SQL here");

            // The placeholder marks the caret so the list it is in can be
            // found once parsed. After a word character it is preceded by a
            // space, so it does not run into the word before it.
            bool space = caretOffset > 0 && IsWordChar(sql[caretOffset - 1]);
            string mark = (space ? " " : "") + Placeholder;

            TSqlFragment fragment = Parse(sql.Insert(caretOffset, mark), out IList<ParseError> parseErrors);
            if (parseErrors.Count > 0)
            {
                StarExpansionResult notParsed = Failed($"the SQL does not parse (line {parseErrors[0].Line}: " +
                                                       $"{parseErrors[0].Message})");
                notParsed.DidNotParse = true;
                return notParsed;
            }

            // The columns the list already names are passed on, so the
            // walker does not offer any of them again.
            (ColumnReferenceExpression Placeholder, QuerySpecification Spec,
                IReadOnlyList<ColumnReferenceExpression> Listed)? found =
                PlaceholderFinder.Find(fragment);
            if (found == null)
                return Failed("the cursor is not in a GROUP BY, ORDER BY or PARTITION BY list");
            if (found.Value.Spec == null)
                return Failed("this list has no FROM to take columns from (a UNION's ORDER BY " +
                              "names the union's own columns)");

            Func<QualifierTableName, IReadOnlyCollection<string>> readColumns =
                getColumns ?? delegate(QualifierTableName _) { return null; };
            StarTarget target = new StarTarget(
                found.Value.Placeholder, null, found.Value.Spec,
                layout ?? new StarListLayout(), choose, found.Value.Listed);
            Walker walker = new Walker(readColumns, target);

            fragment.Accept(walker);

            if (walker.Cancelled)
                return new StarExpansionResult
                { Success = false, Cancelled = true, ErrorMessage = "no columns were picked" };
            if (walker.Failure != null)
                return Failed(walker.Failure);
            if (walker.Expansion == null)
                return Failed("the columns could not be listed");

            List<(int Start, int Length, string Text)> edits = new List<(int, int, string)>();
            int expansion = -1;
            // The walker ran over the text with the mark in it, so its offsets are mapped back
            // onto sql. An edit ending at or before the caret keeps its offset. An edit starting
            // after the mark moves back by the mark's length, so with a 22-character mark at caret
            // 30, an edit at 60 becomes 38. An edit that touches the mark itself has no place in
            // sql.
            foreach (Edit edit in walker.Edits)
            {
                if (ReferenceEquals(edit, walker.Expansion))
                {
                    expansion = edits.Count;
                    // The expansion replaced the placeholder, which sql does not contain, so it
                    // becomes an insert at the caret. The space that was part of the mark is put
                    // back in front of it.
                    edits.Add((caretOffset, 0, (space ? " " : "") + edit.Text));
                }
                else if (edit.Start + edit.Length <= caretOffset)
                {
                    edits.Add((edit.Start, edit.Length, edit.Text));
                }
                else if (edit.Start >= caretOffset + mark.Length)
                {
                    edits.Add((edit.Start - mark.Length, edit.Length, edit.Text));
                }
                else
                {
                    // Such an edit would have to change text that sql does not contain.
                    return Failed("an edit overlapped the cursor, so nothing was changed");
                }
            }

            return Finish(sql, walker, edits, expansion);
        }

        private static bool IsWordChar(char c)
        {
            // "]" ends a bracketed name, so a placeholder after "[x]" also gets its space.
            return char.IsLetterOrDigit(c) || c == '_' || c == '#' || c == '@' || c == '$' || c == ']';
        }

        private static TSqlFragment Parse(string sql, out IList<ParseError> errors)
        {
            // Compatibility level 170, with quoted identifiers on.
            TSql170Parser parser = new TSql170Parser(true);

            using (StringReader reader = new StringReader(sql))
            {
                return parser.Parse(reader, out errors);
            }
        }

        private static string Apply(string sql, List<Edit> edits)
        {
            // Edits are applied from the end of the statement backwards so
            // the offsets of the ones that have not been applied yet do not
            // move. An edit that reaches past the start of the one applied
            // before it overlaps it, and then nothing is changed.
            StringBuilder builder = new StringBuilder(sql);
            int lastStart = int.MaxValue;

            // Edits are applied from the highest start down, and a longer edit goes before a
            // shorter one at the same start. The sort is stable, so two inserts at one offset are
            // applied in list order, and each later insert lands in front of the earlier one. With
            // "0123456789", (5,3,"x") is applied first, giving "01234x89", then (5,0,"y") gives
            // "01234yx89": an insert sharing a start with a replacement ends up before it.
            foreach (Edit edit in edits.OrderByDescending(e => e.Start).ThenByDescending(e => e.Length))
            {
                // This is the overlap test. Take (10,5) and (12,0): (12,0) is applied first and
                // sets lastStart to 12, then 10+5=15 > 12 returns null. Two non-empty edits of the
                // same span also count as overlapping. The first edit always passes because
                // lastStart starts at int.MaxValue.
                if (edit.Start + edit.Length > lastStart)
                    return null;

                builder.Remove(edit.Start, edit.Length).Insert(edit.Start, edit.Text);
                lastStart = edit.Start;
            }

            return builder.ToString();
        }

        /// <summary>
        /// Finds the placeholder column in a GROUP BY, ORDER BY or PARTITION
        /// BY list, the other columns of that list and the nearest query
        /// specification outward, whose FROM the columns are taken from. The
        /// ORDER BY of a UNION or a parenthesised query has no FROM: neither
        /// operand is in scope for it, and its specification is null here.
        /// </summary>
        private sealed class PlaceholderFinder : TSqlFragmentVisitor
        {
            private readonly Stack<QuerySpecification> _specs = new Stack<QuerySpecification>();
            private readonly Stack<TSqlFragment> _lists = new Stack<TSqlFragment>();
            // The ORDER BY clauses of unions and parenthesised queries.
            private readonly HashSet<OrderByClause> _setOrderBys = new HashSet<OrderByClause>();

            private (ColumnReferenceExpression Placeholder, QuerySpecification Spec,
                IReadOnlyList<ColumnReferenceExpression> Listed)? _found;

            public static (ColumnReferenceExpression Placeholder, QuerySpecification Spec,
                    IReadOnlyList<ColumnReferenceExpression> Listed)?
                Find(TSqlFragment fragment)
            {
                PlaceholderFinder finder = new PlaceholderFinder();
                fragment.Accept(finder);
                return finder._found;
            }

            public override void ExplicitVisit(QuerySpecification node)
            {
                _specs.Push(node);
                base.ExplicitVisit(node);
                _specs.Pop();
            }

            public override void ExplicitVisit(BinaryQueryExpression node)
            {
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

            public override void ExplicitVisit(GroupByClause node)
            {
                _lists.Push(node);
                base.ExplicitVisit(node);
                _lists.Pop();
            }

            public override void ExplicitVisit(OrderByClause node)
            {
                _lists.Push(node);
                base.ExplicitVisit(node);
                _lists.Pop();
            }

            public override void ExplicitVisit(OverClause node)
            {
                _lists.Push(node);
                base.ExplicitVisit(node);
                _lists.Pop();
            }

            public override void Visit(ColumnReferenceExpression node)
            {
                // Only the first placeholder counts, and only as a one-part column inside one of
                // the three list kinds. Elsewhere the placeholder is not found.
                if (_found != null || node.MultiPartIdentifier?.Count != 1 ||
                    node.MultiPartIdentifier[0].Value != Placeholder || _lists.Count == 0)
                {
                    return;
                }

                // The other columns of the list that is the placeholder's,
                // as they are written in it.
                IList<ScalarExpression> items;
                // Inside an OVER, an ORDER BY is pushed on top of the OverClause, so a placeholder
                // there reads the ORDER BY items, not the partitions. GROUP BY items inside
                // ROLLUP, CUBE or grouping sets are not read.
                items = _lists.Peek() switch
                {
                    GroupByClause g => g.GroupingSpecifications.OfType<ExpressionGroupingSpecification>()
                                        .Select(x => x.Expression).ToList(),
                    OrderByClause o => o.OrderByElements.Select(x => x.Expression).ToList(),
                    OverClause o => o.Partitions,
                    _ => Enumerable.Empty<ScalarExpression>().ToList(),
                };
                IReadOnlyList<ColumnReferenceExpression> listed = items.OfType<ColumnReferenceExpression>()
                    .Where(c => !ReferenceEquals(c, node)).ToList();

                OrderByClause list = _lists.Peek() as OrderByClause;
                // A null Spec means no FROM. This covers a set's own ORDER BY, and a list that has
                // no enclosing specification.
                QuerySpecification spec = (list != null && _setOrderBys.Contains(list))
                    ? null : (_specs.Count > 0 ? _specs.Peek() : null);
                _found = (node, spec, listed);
            }
        }

        /// <summary>
        /// What to expand, its layout and the columns already listed: Spec
        /// is the SELECT whose FROM the columns come from, Qualifier the
        /// table that may precede the *.
        ///
        /// Target is either the SelectStarExpression to replace or the
        /// placeholder column the pick command put in a list, which has no
        /// qualifier.
        /// </summary>
        private sealed class StarTarget
        {
            public StarTarget(
                TSqlFragment target, IList<Identifier> qualifier, QuerySpecification spec,
                StarListLayout layout,
                Func<IReadOnlyList<StarColumn>, IReadOnlyList<StarColumn>> choose,
                IReadOnlyList<ColumnReferenceExpression> listed = null)
            {
                Target = target;
                Qualifier = qualifier;
                Spec = spec;
                Layout = layout;
                Choose = choose;
                // Star expansion passes no list, so nothing is excluded.
                Listed = listed ?? Array.Empty<ColumnReferenceExpression>();
            }

            public TSqlFragment Target { get; } // SelectStarExpression, or the placeholder
            public IList<Identifier> Qualifier { get; } // the *'s qualifier; null for the placeholder
            public QuerySpecification Spec { get; }
            public StarListLayout Layout { get; }
            public Func<IReadOnlyList<StarColumn>, IReadOnlyList<StarColumn>> Choose { get; }
            public IReadOnlyList<ColumnReferenceExpression> Listed { get; }
            public bool IsStar => Target is SelectStarExpression;
        }

        /// <summary>
        /// Finds the SELECT * whose span ends at the caret, and the SELECT
        /// it is in.
        /// </summary>
        private sealed class StarFinder : TSqlFragmentVisitor
        {
            private readonly int _caret;
            private readonly Stack<QuerySpecification> _specs = new Stack<QuerySpecification>();
            private (SelectStarExpression Star, QuerySpecification Spec)? _found;

            public StarFinder(int caret)
            {
                _caret = caret;
            }

            public static (SelectStarExpression Star, QuerySpecification Spec)? Find(
                TSqlFragment fragment, int caret)
            {
                StarFinder finder = new StarFinder(caret);
                fragment.Accept(finder);
                return finder._found;
            }

            public override void ExplicitVisit(QuerySpecification node)
            {
                _specs.Push(node);
                base.ExplicitVisit(node);
                _specs.Pop();
            }

            public override void Visit(SelectStarExpression node)
            {
                // The caret must sit exactly where the star ends: right after the "*", whether it
                // is "*" or "t.*". _specs.Peek is the innermost SELECT around it.
                if (node.StartOffset + node.FragmentLength == _caret && _specs.Count > 0)
                    _found = (node, _specs.Peek());
            }
        }

        /// <summary>
        /// A span of the original text and what it becomes.
        /// </summary>
        private sealed class Edit
        {
            public Edit(int start, int length, string text)
            {
                Start = start;
                Length = length;
                Text = text;
            }

            public int Start { get; }
            public int Length { get; }
            public string Text { get; }
        }

        /// <summary>
        /// A table in one scope's FROM: where it came from, the name it is
        /// referred to by, and the alias the qualifier gave it when there
        /// was none.
        ///
        /// ReferenceText is what is put in front of a column of the table:
        /// the alias the qualifier gave it, or else its exposed name, quoted
        /// when needed. Columns is null when the table's columns are not
        /// known. AliasAfter is the fragment a new alias is added after.
        /// </summary>
        private sealed class ScopeTable
        {
            public SchemaObjectName Object;
            public string ExistingAlias; // the FROM gave it an alias
            public string ExposedName;   // what its columns should be written with
            public string NewAlias;      // the qualifier gave it one
            public TSqlFragment AliasAfter;
            public ColumnSet Columns;

            public string ReferenceText
            {
                // A generated alias is written as it is, while an exposed name is quoted when it
                // needs quoting.
                get { return NewAlias ?? (ExposedName == null ? null : EvraTor.IntelliSense.SqlIdentifierQuoting.QuoteObjectIfNeeded(ExposedName)); }
            }

            public string VisibleName { get { return NewAlias ?? ExposedName; } }
        }

        /// <summary>
        /// A table's column names, compared without regard to case, and the
        /// order they were first read in.
        /// </summary>
        private sealed class ColumnSet : HashSet<string>
        {
            /// <summary>
            /// For example, Id and ID count as one column.
            /// </summary>
            public ColumnSet() : base(StringComparer.OrdinalIgnoreCase) { }

            public List<string> Ordered { get; } = new List<string>();
        }

        /// <summary>
        /// The tables a query specification's FROM names, and the aliases
        /// its select list gives.
        /// </summary>
        private sealed class Scope
        {
            public HashSet<string> SelectAliases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public List<ScopeTable> Tables = new List<ScopeTable>();
            public Scope Parent;
            public QuerySpecification Spec;
            public bool InOrderBy;
        }

        private sealed class Walker : TSqlFragmentVisitor
        {
            private readonly Func<QualifierTableName, IReadOnlyCollection<string>> _getColumns;
            private readonly StarTarget _star;
            private readonly HashSet<TSqlFragment> _skip = new HashSet<TSqlFragment>();
            private readonly HashSet<OrderByClause> _setOrderBys = new HashSet<OrderByClause>();
            private readonly HashSet<QueryDerivedTable> _lateral = new HashSet<QueryDerivedTable>();

            private Dictionary<string, CommonTableExpression> _ctes =
                new Dictionary<string, CommonTableExpression>(StringComparer.OrdinalIgnoreCase);
            private HashSet<string> _statementNames;
            // The names a new alias may not take, shared by the outermost
            // query specification being walked and everything inside it, so
            // two tables are never given the same alias.
            private HashSet<string> _taken;
            private Scope _current;
            private int _depth;

            public Walker(
                Func<QualifierTableName, IReadOnlyCollection<string>> getColumns, StarTarget star = null)
            {
                _getColumns = getColumns;
                _star = star;
                Edits = new List<Edit>();
            }

            public List<Edit> Edits { get; }
            public int TablesAliased { get; private set; }
            public int ColumnsQualified { get; private set; }
            public int ColumnsLeft { get; private set; }
            public int ColumnsExpanded { get; private set; }
            public Edit Expansion { get; private set; }
            public string Failure { get; private set; }
            public bool Cancelled { get; private set; }

            // Each statement has its own CTEs and its own names in use.
            public override void ExplicitVisit(SelectStatement node)
            {
                InStatement(node, () => base.ExplicitVisit(node));
            }

            public override void ExplicitVisit(InsertStatement node)
            {
                InStatement(node, () => base.ExplicitVisit(node));
            }

            public override void ExplicitVisit(UpdateStatement node)
            {
                InStatement(node, () => base.ExplicitVisit(node));
            }

            public override void ExplicitVisit(DeleteStatement node)
            {
                InStatement(node, () => base.ExplicitVisit(node));
            }

            public override void ExplicitVisit(MergeStatement node)
            {
                InStatement(node, () => base.ExplicitVisit(node));
            }

            private void InStatement(StatementWithCtesAndXmlNamespaces node, Action visit)
            {
                Dictionary<string, CommonTableExpression> saved = _ctes;
                HashSet<string> savedNames = _statementNames;
                // The CTE dictionary is replaced rather than merged, and the saved one is restored
                // below, so a statement only sees its own WITH.
                _ctes = new Dictionary<string, CommonTableExpression>(StringComparer.OrdinalIgnoreCase);
                IEnumerable<CommonTableExpression> withCtes = node.WithCtesAndXmlNamespaces?.CommonTableExpressions;
                foreach (CommonTableExpression cte in withCtes ?? Enumerable.Empty<CommonTableExpression>())
                {
                    string name = cte.ExpressionName?.Value;
                    if (name != null)
                        _ctes[name] = cte;
                }
                // Every table name, alias and CTE name in the statement, so
                // a new alias does not take one of them.
                _statementNames = NameCollector.Collect(node);
                visit();
                _ctes = saved;
                _statementNames = savedNames;
            }

            // A CTE's body is walked as a query of its own, outside the
            // scope of whatever is being walked around it.
            public override void ExplicitVisit(CommonTableExpression node)
            {
                // With _current null and _depth 0, the CTE body's first specification becomes a
                // root. It gets its own _taken and cannot qualify a column with a table of the
                // query around it.
                Scope saved = _current;
                int depth = _depth;
                HashSet<string> taken = _taken;
                _current = null;
                _depth = 0;
                base.ExplicitVisit(node);
                _current = saved;
                _depth = depth;
                _taken = taken;
            }

            public override void ExplicitVisit(QuerySpecification node)
            {
                // Aliases only need to differ within one root and the specifications nested in it.
                // Separate roots, such as the operands of a UNION or the CTE bodies, build their
                // own sets.
                bool root = _depth == 0;
                HashSet<string> savedTaken = _taken;
                if (root)
                {
                    _taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // _statementNames is null for a specification outside the five statement
                    // kinds. The specification's own names are added in every case.
                    if (_statementNames != null) _taken.UnionWith(_statementNames);
                    _taken.UnionWith(NameCollector.Collect(node));
                }

                _depth++;
                Scope outer = _current;
                _current = BuildScope(node, outer);
                base.ExplicitVisit(node);
                _current = outer;
                _depth--;
                if (root) _taken = savedTaken;
            }

            public override void ExplicitVisit(QueryDerivedTable node)
            {
                Scope keep = _current;
                // A derived table in a FROM cannot see the other tables of that FROM. Its body's
                // scope hangs off the enclosing query instead. An applied derived table is the
                // exception: Collect has marked it lateral, so it keeps this scope.
                if (!_lateral.Contains(node))
                    _current = _current?.Parent;
                base.ExplicitVisit(node);
                _current = keep;
            }

            public override void ExplicitVisit(BinaryQueryExpression node)
            {
                // The ORDER BY of a UNION takes the union's own columns and
                // so cannot be qualified from here: the operands are not in
                // scope for it.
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
                // A select's own ORDER BY may name select aliases as well
                // as columns; a set's own ORDER BY is walked with no scope,
                // so nothing in it is qualified.
                if (_current != null && ReferenceEquals(node, _current.Spec.OrderByClause))
                {
                    _current.InOrderBy = true;
                    base.ExplicitVisit(node);
                    _current.InOrderBy = false;
                }
                else if (_setOrderBys.Contains(node))
                {
                    // A union nested inside a subquery would otherwise be walked with the
                    // enclosing scope, and its ORDER BY qualified with tables that are not in
                    // scope for it.
                    Scope savedScope = _current;
                    _current = null;
                    base.ExplicitVisit(node);
                    _current = savedScope;
                }
                else
                {
                    // Other ORDER BY clauses, such as the one inside OVER, are walked in the
                    // current scope, but without the select-alias exception.
                    base.ExplicitVisit(node);
                }
            }

            // DATEPART(hour, date) and the functions that take a date part
            // the same way spell the part as a name, and a one-part column
            // there is ambiguous with it, so an unqualified column reference
            // that is the date part's whole argument is left alone.
            private static readonly HashSet<string> DatePartFunctions =
                new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    "DATEADD", "DATEDIFF", "DATEDIFF_BIG", "DATEPART", "DATENAME",
                    "DATETRUNC", "DATE_BUCKET",
                };

            public override void ExplicitVisit(FunctionCall node)
            {
                // For example, in DATEADD(day, 1, d), "day" parses as a one-part column, and
                // qualifying it would give "t.day".
                if (DatePartFunctions.Contains(node.FunctionName?.Value ?? "") &&
                    node.Parameters.Count > 0 &&
                    node.Parameters[0] is ColumnReferenceExpression first &&
                    first.MultiPartIdentifier is { Count: 1 })
                {
                    _skip.Add(first);
                }

                base.ExplicitVisit(node);
            }

            // Columns named in full-text and semantic searches are left as
            // written.
            public override void ExplicitVisit(FullTextTableReference node)
            {
                _skip.UnionWith(node.Columns);
                base.ExplicitVisit(node);
            }

            public override void ExplicitVisit(SemanticTableReference node)
            {
                _skip.UnionWith(node.Columns);
                base.ExplicitVisit(node);
            }

            public override void ExplicitVisit(FullTextPredicate node)
            {
                _skip.UnionWith(node.Columns);
                base.ExplicitVisit(node);
            }

            public override void ExplicitVisit(ColumnReferenceExpression node)
            {
                if (_star != null && ReferenceEquals(node, _star.Target))
                {
                    Expand(node, null);
                    return;
                }

                // In star mode, multi-part references still fall through to the branch below, so
                // their qualifiers follow the aliases the expansion adds.
                if (_star != null && node.MultiPartIdentifier?.Count == 1)
                {
                    // While expanding, bare columns are left as written.
                    base.ExplicitVisit(node);
                    return;
                }

                // Qualified references are rewritten as well as bare ones. Once a table has an
                // alias, SQL Server no longer accepts its own name as a qualifier, so every
                // "Orders.x" must become "alias.x".
                if (_current != null && node.ColumnType == ColumnType.Regular &&
                    node.MultiPartIdentifier?.Count > 0 && !_skip.Contains(node))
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
                if (_star != null && ReferenceEquals(node, _star.Target))
                {
                    Expand(node, node.Qualifier?.Identifiers);
                    return;
                }

                if (_current != null && node.Qualifier?.Count > 0)
                    RewriteQualifier(node.Qualifier.Identifiers, node.Qualifier.Count);

                base.ExplicitVisit(node);
            }

            /// <summary>
            /// Builds the edit that replaces the star or the placeholder with
            /// the columns of the tables its qualifier names in the current
            /// scope, or of the whole FROM when there is no qualifier, each
            /// written with the table's ReferenceText. Columns the list
            /// already names are left out.
            ///
            /// When choose is set, it is given the columns, each with the
            /// table it comes from and that table's index, and what it
            /// returns, of the columns it was given, is what is expanded into.
            /// </summary>
            private void Expand(TSqlFragment node, IList<Identifier> qualifier)
            {
                List<ScopeTable> tables = StarTables(_current, qualifier);

                // There is no table to expand: the qualifier names none of
                // the FROM's tables, or more than one, or there is no FROM.
                if (tables == null || tables.Count == 0)
                {
                    // Here the qualifier names none of the tables, or more than one, or there is
                    // no scope.
                    Failure = qualifier?.Count > 0
                        ? string.Join(".", qualifier.Select(i => i.Value)) + " is not a table in this FROM"
                        : (_star.IsStar
                            ? "this SELECT has no FROM"
                            : "this query has no FROM to take columns from");
                    return;
                }

                List<StarColumn> columns = new List<StarColumn>();
                for (int i = 0; i < tables.Count; i++)
                {
                    ScopeTable table = tables[i];
                    string describeTable = table.ExposedName ?? table.Object?.BaseIdentifier?.Value ?? "a source in the FROM";
                    if (table.Columns == null)
                    {
                        Failure = "the columns of " + describeTable + " are not known";
                        return;
                    }

                    // A table with neither an alias nor a name has nothing
                    // to write in front of its columns.
                    if (table.ReferenceText == null)
                    {
                        Failure = describeTable + " has no alias to put in front of its columns";
                        return;
                    }

                    // The name shown to the chooser is the object as written, such as
                    // "dbo.Orders", while the text inserted uses ReferenceText.
                    string tableName = table.Object == null
                        ? (table.VisibleName ?? describeTable)
                        : string.Join(".", table.Object.Identifiers.Select(id => id.Value));

                    columns.AddRange(table.Columns.Ordered
                        .Where(c => !AlreadyListed(table, c))
                        .Select(c => new StarColumn(
                            tableName, table.ReferenceText, c,
                            table.ReferenceText + "." + EvraTor.IntelliSense.SqlIdentifierQuoting.QuoteIfNeeded(c), i)));
                }

                if (columns.Count == 0)
                {
                    Failure = "every column is already in the list";
                    return;
                }

                IReadOnlyList<StarColumn> chosen = columns;
                if (_star.Choose != null)
                {
                    // Only what was offered can be expanded into; anything
                    // else handed back is dropped.
                    HashSet<StarColumn> listed = new HashSet<StarColumn>(columns);
                    // Distinct keeps the chooser's order. Null or an empty result after filtering
                    // counts as a cancel, not a failure.
                    chosen = _star.Choose(columns)?.Where(listed.Contains).Distinct().ToList();
                    if (chosen == null || chosen.Count == 0)
                    {
                        Cancelled = true;
                        return;
                    }
                }

                List<string> texts = chosen.Select(c => c.Text).ToList();
                // The edit covers the whole star or placeholder span, so the "*" or the "t.*"
                // disappears.
                Expansion = new Edit(node.StartOffset, node.FragmentLength, _star.Layout.Join(texts));
                Edits.Add(Expansion);
                // This counts the columns written, after the chooser's filtering.
                ColumnsExpanded = texts.Count;
            }

            /// <summary>
            /// The tables a star's qualifier names, or the whole FROM when
            /// there is no qualifier. Null when there is no scope, or when
            /// the qualifier matches more than one table.
            /// </summary>
            private static List<ScopeTable> StarTables(Scope scope, IList<Identifier> qualifierIds)
            {
                if (scope == null) return null;
                if (qualifierIds == null || qualifierIds.Count == 0)
                    return scope.Tables;

                List<string> qualifier = qualifierIds.Select(i => i.Value).ToList();
                List<ScopeTable> matched = scope.Tables.Where(t => QualifierMatches(t, qualifier)).ToList();
                return matched.Count <= 1 ? matched : null;
            }

            /// <summary>
            /// True when the list already names this table's column of that
            /// name: bare, when exactly one table of the scope has such a
            /// column, or with a qualifier that matches this table.
            /// </summary>
            private bool AlreadyListed(ScopeTable table, string column)
            {
                foreach (ColumnReferenceExpression existing in _star.Listed)
                {
                    IList<Identifier> ids = existing.MultiPartIdentifier?.Identifiers;
                    if (ids == null || ids.Count == 0 ||
                        !string.Equals(ids[ids.Count - 1].Value, column, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // A bare listed name counts only when it is unambiguous in the scope. With Id
                    // in both o and c, "GROUP BY Id" excludes neither o.Id nor c.Id.
                    if (ids.Count == 1
                        ? _current.Tables.Count(t => t.Columns?.Contains(column) == true) == 1
                        : QualifierMatches(table, ids.Take(ids.Count - 1).Select(i => i.Value).ToList()))
                        return true;
                }

                return false;
            }

            /// <summary>
            /// Puts the name of the one table whose columns include it in
            /// front of a bare column, searching from the innermost scope
            /// outward. Ambiguous and unknown matches are left as written.
            /// </summary>
            private void QualifyBare(Identifier column)
            {
                string name = column.Value;

                // For example, "ORDER BY Total", where the select list says "SUM(x) AS Total",
                // names the alias, not a column.
                if (_current.InOrderBy && _current.SelectAliases.Contains(name))
                {
                    ColumnsLeft++;
                    return;
                }

                for (Scope scope = _current; scope != null; scope = scope.Parent)
                {
                    // One table whose columns are not known hides this
                    // whole level: qualifying the column with a table the
                    // query might not have it from is worse than not
                    // qualifying it.
                    if (scope.Tables.Any(t => t.Columns == null))
                        break;

                    // Every table here has known columns, because of the check above.
                    List<ScopeTable> matches = scope.Tables.Where(t => t.Columns.Contains(name)).ToList();
                    if (matches.Count > 1)
                        break; // ambiguous: left as written

                    // No table here has the column, so the next scope outward may, as with a
                    // correlated subquery.
                    if (matches.Count == 0)
                        continue;

                    ScopeTable table = matches[0];
                    // A table with nothing to write in front of its columns,
                    // or whose name an inner scope also uses, ends the walk.
                    if (table.ReferenceText == null || IsShadowed(table.VisibleName, scope)) break;

                    Edits.Add(new Edit(column.StartOffset, 0, table.ReferenceText + "."));
                    ColumnsQualified++;
                    return;
                }

                // This is reached after a break, or when no scope had the column.
                ColumnsLeft++;
            }

            /// <summary>
            /// True when a scope inside the owning one, up to the current
            /// scope, has a table visible under this name.
            /// </summary>
            private bool IsShadowed(string name, Scope owningScope)
            {
                // For example, a correlated column found in an outer "o" while an inner scope also
                // has a table visible as "o": written "o.col", it would bind to the inner one. The
                // walk stops before the owning scope, because that scope's own use of the name is
                // the one meant.
                for (Scope scope = _current; scope != null && scope != owningScope; scope = scope.Parent)
                {
                    if (scope.Tables.Any(t =>
                        string.Equals(t.VisibleName, name, StringComparison.OrdinalIgnoreCase)))
                        return true;
                }

                return false;
            }

            /// <summary>
            /// Replaces a reference's qualifier with the alias this pass gave
            /// the table it names, searching from the innermost scope
            /// outward. A qualifier that matches more than one table of a
            /// scope, or a table that was not given a new alias, is left as
            /// written.
            /// </summary>
            private void RewriteQualifier(IList<Identifier> ids, int qualifierCount)
            {
                List<string> qualifier = ids.Take(qualifierCount).Select(i => i.Value).ToList();

                for (Scope scope = _current; scope != null; scope = scope.Parent)
                {
                    List<ScopeTable> matches = scope.Tables.Where(t => QualifierMatches(t, qualifier)).ToList();
                    // Unlike QualifyBare, an ambiguous match ends the search without looking at
                    // outer scopes.
                    if (matches.Count > 1)
                        return;
                    if (matches.Count == 0)
                        continue;

                    ScopeTable table = matches[0];
                    // A table that already had an alias is referred to by it, so nothing needs
                    // rewriting.
                    if (table.NewAlias == null)
                        return; // nothing added this pass for it to refer to

                    Identifier last = ids[qualifierCount - 1];
                    int start = ids[0].StartOffset;

                    // The whole qualifier span is replaced. "dbo.Orders.Id" with Orders aliased
                    // "a" becomes "a.Id".
                    Edits.Add(new Edit(start,
                        last.StartOffset + last.FragmentLength - start, table.NewAlias));
                    return;
                }
            }

            private static bool QualifierMatches(ScopeTable table, List<string> qualifier)
            {
                // An aliased table, or one with no schema object, can only be named by that one
                // alias or exposed name. Otherwise the parts are compared right to left: the last
                // must equal the base name, and an earlier part matches when it is equal or when
                // the FROM did not write that part. FROM Orders matches "dbo.Orders", while FROM
                // dbo.Orders does not match "sales.Orders".
                if (table.ExistingAlias != null || table.Object == null)
                    return qualifier.Count == 1
                        && string.Equals(qualifier[0], table.ExposedName, StringComparison.OrdinalIgnoreCase);

                string[] trusted = {
                    table.Object.DatabaseIdentifier?.Value,
                    table.Object.SchemaIdentifier?.Value,
                    table.Object.BaseIdentifier?.Value,
                };
                // The server part is never compared, so a four-part qualifier matches nothing.
                if (qualifier.Count > trusted.Length)
                    return false;

                for (int i = 0; i < qualifier.Count; i++)
                {
                    // This compares the qualifier's last part with the base name, the one before
                    // it with the schema, then with the database.
                    string part = trusted[trusted.Length - 1 - i];
                    string given = qualifier[qualifier.Count - 1 - i];
                    if (i == 0
                        ? !string.Equals(part, given, StringComparison.OrdinalIgnoreCase)
                        : !(part == null || string.Equals(part, given, StringComparison.OrdinalIgnoreCase)))
                        return false;
                }

                return true;
            }

            private Scope BuildScope(QuerySpecification spec, Scope parent)
            {
                Scope scope = new Scope { Parent = parent, Spec = spec };
                // Only select aliases are gathered here. Tables come from the FROM below.
                foreach (SelectScalarExpression select in spec.SelectElements.OfType<SelectScalarExpression>())
                {
                    string name = select.ColumnName?.Value;
                    if (name != null) scope.SelectAliases.Add(name);
                }

                IEnumerable<TableReference> froms = spec.FromClause?.TableReferences;
                foreach (TableReference reference in froms ?? Enumerable.Empty<TableReference>())
                    Collect(reference, scope.Tables);

                // While expanding, only the tables being expanded, in the
                // expansion's own SELECT, are given aliases; otherwise every
                // table of the FROM may be.
                List<ScopeTable> starTables;
                // Both branches run before base.ExplicitVisit visits the select list, which comes
                // before the FROM in the text. NewAlias is therefore set before any column of this
                // specification is qualified or rewritten.
                if (_star != null)
                {
                    starTables = ReferenceEquals(spec, _star.Spec)
                        ? StarTables(scope, _star.Qualifier) ?? new List<ScopeTable>()
                        : new List<ScopeTable>();
                }
                else
                {
                    starTables = scope.Tables;
                }
                List<ScopeTable> expanding = starTables;

                // A table the FROM gives no alias gets one now, so its
                // columns can be written with it.
                foreach (ScopeTable table in scope.Tables)
                {
                    // AliasAfter is null for derived and other aliased sources, so only named
                    // tables, functions and table variables are given one. Contains compares
                    // references, because ScopeTable does not override Equals.
                    if (table.AliasAfter != null && table.ExistingAlias == null && expanding.Contains(table))
                        AddAlias(table, table.AliasAfter);
                }

                return scope;
            }

            private void Collect(TableReference reference, List<ScopeTable> tables)
            {
                switch (reference)
                {
                    // The left side is collected before the right, so the tables, and the columns
                    // Expand lists, follow FROM order.
                    case UnqualifiedJoin { UnqualifiedJoinType: UnqualifiedJoinType.CrossApply or UnqualifiedJoinType.OuterApply } apply:
                        // The applied table is correlated to the rows the join
                        // before it produced, so a subquery on the right sees
                        // that scope.
                        Collect(apply.FirstTableReference, tables);
                        // Collect runs in BuildScope, before any child is visited, so the table is
                        // in _lateral by the time its ExplicitVisit runs.
                        if (apply.SecondTableReference is QueryDerivedTable lateral)
                            _lateral.Add(lateral);
                        Collect(apply.SecondTableReference, tables);
                        break;

                    case JoinTableReference join:
                        Collect(join.FirstTableReference, tables);
                        Collect(join.SecondTableReference, tables);
                        break;

                    case JoinParenthesisTableReference paren:
                        Collect(paren.Join, tables);
                        break;

                    // A new alias goes after the temporal clause, when there
                    // is one.
                    case NamedTableReference { SchemaObject.BaseIdentifier: { } } named:
                        // Columns is filled from the CTE of that name or from getColumns.
                        ScopeTable namedTable = new ScopeTable
                        {
                            Object = named.SchemaObject,
                            ExistingAlias = named.Alias?.Value,
                            ExposedName = named.Alias?.Value ?? named.SchemaObject.BaseIdentifier.Value,
                            Columns = ColumnsOf(named.SchemaObject),
                        };
                        namedTable.AliasAfter = (TSqlFragment)named.TemporalClause ?? named.SchemaObject;
                        tables.Add(namedTable);
                        break;

                    case SchemaObjectFunctionTableReference { SchemaObject.BaseIdentifier: { } } service:
                        // Over its column list when it names them, over
                        // its own output otherwise.
                        tables.Add(new ScopeTable
                        {
                            Object = service.SchemaObject,
                            ExistingAlias = service.Alias?.Value,
                            ExposedName = service.Alias?.Value ?? service.SchemaObject.BaseIdentifier.Value,
                            Columns = service.Columns.Count > 0
                                ? NameSet(service.Columns.Select(c => c.Value))
                                : Lookup(service.SchemaObject),
                            AliasAfter = service,
                        });
                        break;

                    case VariableTableReference { Variable.Name: { } } variable:
                        // A table variable's columns are asked for by its
                        // name.
                        ScopeTable variableTable = new ScopeTable
                        {
                            ExistingAlias = variable.Alias?.Value,
                            ExposedName = variable.Alias?.Value ?? variable.Variable.Name,
                            Columns = NameSet(_getColumns(new QualifierTableName(
                                null, null, null, variable.Variable.Name))),
                        };
                        variableTable.AliasAfter = variable.Variable;
                        tables.Add(variableTable);
                        break;

                    // This case has no AliasAfter, so a derived table is never given an alias.
                    // Without one its ReferenceText is null, and columns found in it stay bare.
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

                    // A VALUES list without a column list has unknown columns, which hides the
                    // scope.
                    case InlineDerivedTable derived:
                        tables.Add(new ScopeTable
                        {
                            ExistingAlias = derived.Alias?.Value,
                            ExposedName = derived.Alias?.Value,
                            Columns = derived.Columns.Count > 0
                                ? NameSet(derived.Columns.Select(c => c.Value)) : null,
                        });
                        break;

                    // This also catches a NamedTableReference without a base identifier. Its
                    // columns stay unknown, so bare columns of this scope are left.
                    case TableReferenceWithAlias aliased:
                        tables.Add(new ScopeTable
                        {
                            ExistingAlias = aliased.Alias?.Value,
                            ExposedName = aliased.Alias?.Value,
                        });
                        break;

                    default:
                        // Anything whose shape is not known: its columns are
                        // not known either.
                        tables.Add(new ScopeTable());
                        break;
                }
            }

            private void AddAlias(ScopeTable table, TSqlFragment after)
            {
                // The new name goes into _taken at once, so the next table of the same root cannot
                // get it. The leading space separates it from the name or temporal clause it
                // follows.
                table.NewAlias = EvraTor.IntelliSense.JoinClauseBuilder.MakeAlias(table.ExposedName, _taken);
                _taken.Add(table.NewAlias);
                Edits.Add(new Edit(
                    after.StartOffset + after.FragmentLength, 0, " " + table.NewAlias));
                TablesAliased++;
            }

            private ColumnSet ColumnsOf(SchemaObjectName obj)
            {
                // Only a one-part name can refer to a CTE. "dbo.x" is looked up as a table even
                // when a CTE x exists.
                if (obj.SchemaIdentifier == null && obj.DatabaseIdentifier == null &&
                    obj.ServerIdentifier == null &&
                    _ctes.TryGetValue(obj.BaseIdentifier.Value, out CommonTableExpression cte))
                {
                    return cte.Columns.Count > 0
                        ? NameSet(cte.Columns.Select(c => c.Value))
                        : OutputColumns(cte.QueryExpression);
                }

                return Lookup(obj);
            }

            private ColumnSet Lookup(SchemaObjectName obj)
            {
                return NameSet(_getColumns(new QualifierTableName(
                    obj.ServerIdentifier?.Value,
                    obj.DatabaseIdentifier?.Value,
                    obj.SchemaIdentifier?.Value,
                    obj.BaseIdentifier.Value)));
            }

            private static ColumnSet NameSet(IEnumerable<string> names)
            {
                // An empty list of names yields null, the same as an unknown table. A table
                // reported with no columns therefore hides its scope rather than matching nothing.
                // Names that differ only in case are kept once, in the spelling read first.
                if (names == null) return null;

                ColumnSet set = new ColumnSet();
                foreach (string name in names)
                {
                    if (!string.IsNullOrEmpty(name) && set.Add(name))
                        set.Ordered.Add(name);
                }

                // A set left empty after dropping blank names counts as unknown.
                return set.Count > 0 ? set : null;
            }

            /// <summary>
            /// A derived table's or CTE body's output column names, where
            /// they can be read without running the query: the select list
            /// of the leftmost query specification, through set operations
            /// and parentheses.
            /// </summary>
            private static ColumnSet OutputColumns(QueryExpression query)
            {
                // Only the leftmost operand names the output columns of a set operation, so the
                // walk follows FirstQueryExpression down to a specification.
                while (query is not QuerySpecification)
                {
                    query = query switch
                    {
                        BinaryQueryExpression binary => binary.FirstQueryExpression,
                        QueryParenthesisExpression paren => paren.QueryExpression,
                        _ => null,
                    };
                    if (query == null) return null;
                }

                List<string> names = new List<string>();
                foreach (SelectElement element in ((QuerySpecification)query).SelectElements)
                {
                    // A star's columns would have to be resolved first, so the whole output counts
                    // as unknown.
                    if (element is SelectStarExpression)
                        return null;

                    // Elements other than scalar ones, such as variable assignments, name no
                    // output column and are passed over.
                    if (!(element is SelectScalarExpression scalar))
                        continue;

                    // An unaliased column keeps its last name part. Any other unnamed expression
                    // has no output name, and the whole set is then unknown. For example, "SELECT
                    // a.Id, Total = SUM(x)" gives Id and Total.
                    string name = scalar.ColumnName?.Value ??
                        ((scalar.Expression as ColumnReferenceExpression)?.MultiPartIdentifier?.Identifiers.LastOrDefault())?.Value;

                    // One unnamed column makes the whole set unknown, rather than leaving a gap in
                    // it.
                    if (string.IsNullOrEmpty(name)) return null;
                    names.Add(name);
                }

                return NameSet(names);
            }
        }

        /// <summary>
        /// Names that already mean something in a fragment, so a new alias
        /// does not take one of them: every table name, every alias and
        /// every CTE's name anywhere in it.
        /// </summary>
        private sealed class NameCollector : TSqlFragmentVisitor
        {
            private readonly HashSet<string> _names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            public static HashSet<string> Collect(TSqlFragment fragment)
            {
                NameCollector collector = new NameCollector();
                fragment.Accept(collector);
                return collector._names;
            }

            public override void Visit(NamedTableReference node)
            {
                Add(node.SchemaObject?.BaseIdentifier?.Value);
            }

            public override void Visit(SchemaObjectFunctionTableReference node)
            {
                Add(node.SchemaObject?.BaseIdentifier?.Value);
            }

            public override void Visit(TableReferenceWithAlias node)
            {
                Add(node.Alias?.Value);
            }

            public override void Visit(CommonTableExpression node)
            {
                Add(node.ExpressionName?.Value);
            }

            private void Add(string name)
            {
                if (!string.IsNullOrEmpty(name))
                    _names.Add(name);
            }
        }
    }
}
