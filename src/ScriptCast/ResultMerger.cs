using System;
using System.Collections.Generic;
using System.Linq;

namespace EvraTor.ScriptCast
{
    internal sealed class ResultColumn
    {
        public ResultColumn(string name, Type type, string sqlType)
        {
            Name = name ?? "";
            Type = type ?? typeof(object);
            SqlType = sqlType ?? "";
        }
        public string Name { get; }
        public Type Type { get; }
        public string SqlType { get; }
    }

    /// <summary>
    /// One result set read from a single database. Values are the scalars the driver produced while reading
    /// (int, string, DateTime, byte[] as hex text...), so merged rows from different servers can be compared
    /// with ordinary .NET equality instead of by re-typing column text.
    /// </summary>
    internal sealed class ResultSetCapture
    {
        public ResultSetCapture(int ordinal, List<ResultColumn> columns)
        {
            Ordinal = ordinal;
            Columns = columns;
            Rows = new List<object[]>();
        }
        public int Ordinal { get; }
        public List<ResultColumn> Columns { get; }
        public List<object[]> Rows { get; }

        /// <summary>Column names and types, case-insensitive and in order: the identity a grid is grouped by.</summary>
        public string Shape
            => string.Join("\u001F", Columns.Select(c => c.Name.ToLowerInvariant() + "\u001E" + c.SqlType.ToLowerInvariant()));
    }

    internal sealed class DatabaseResults
    {
        public DatabaseResults(string server, string database, IReadOnlyList<ResultSetCapture> resultSets)
        {
            Server = server;
            Database = database;
            ResultSets = resultSets;
        }
        public string Server { get; }
        public string Database { get; }
        public IReadOnlyList<ResultSetCapture> ResultSets { get; }
    }

    internal sealed class MergedRow
    {
        public MergedRow(string server, string database, object[] values)
        {
            Server = server;
            Database = database;
            Values = values;
        }
        public string Server { get; }
        public string Database { get; }
        public object[] Values { get; }
    }

    internal sealed class MergedResultSet
    {
        public int Ordinal { get; set; }
        public List<ResultColumn> Columns { get; set; } = new List<ResultColumn>();
        public List<MergedRow> Rows { get; } = new List<MergedRow>();

        /// <summary>"server / database" tags in the order their rows follow.</summary>
        public List<string> Sources { get; } = new List<string>();

        /// <summary>Not merged with the others: it doesn't match the chosen shape but has rows grids must not drop.</summary>
        public bool Mismatched { get; set; }
    }

    /// <summary>
    /// Merges the result sets every database returned into one grid per ordinal.
    ///
    /// A result set is only mergeable with another of the same shape (column names and types, case-insensitive,
    /// in order). The largest group per ordinal becomes the grid; result sets that don't fit it are still shown,
    /// as their own grids after it, so no rows are silently dropped.
    /// </summary>
    internal static class ResultMerger
    {
        public static List<MergedResultSet> Merge(IReadOnlyList<DatabaseResults> databases)
        {
            var merged = new List<MergedResultSet>();
            // Goes as far as the longest result list; ordinals are dense per database because
            // ExecuteBatch hands them out in sequence.
            int maxOrdinal = databases.Count == 0 ? 0 : databases.Max(d => d.ResultSets.Count);
            for (int ordinal = 0; ordinal < maxOrdinal; ordinal++)
            {
                // Groups in order of the first database to return each shape.
                var groups = new List<(string Shape, List<(DatabaseResults Db, ResultSetCapture Set)> Members)>();
                foreach (DatabaseResults db in databases)
                {
                    // Matched by the Ordinal value, not by list position.
                    ResultSetCapture set = db.ResultSets.FirstOrDefault(s => s.Ordinal == ordinal);
                    if (set == null) continue;   // this database returned fewer result sets
                    string shape = set.Shape;
                    // Shape strings are compared with ordinal equality; the case-folding is done
                    // inside Shape.
                    int at = groups.FindIndex(g => g.Shape == shape);
                    if (at < 0) groups.Add((shape, new List<(DatabaseResults, ResultSetCapture)> { (db, set) }));
                    else groups[at].Members.Add((db, set));
                }
                if (groups.Count == 0) continue;

                // On a tie the earliest group wins, so the grid follows the first database to
                // return that shape.
                int largest = 0;
                for (int i = 1; i < groups.Count; i++)
                    if (groups[i].Members.Count > groups[largest].Members.Count) largest = i;

                merged.Add(Build(ordinal, groups[largest].Members, mismatched: false));
                // Mismatched groups follow the main grid in first-seen order and keep the same
                // ordinal.
                for (int i = 0; i < groups.Count; i++)
                    if (i != largest) merged.Add(Build(ordinal, groups[i].Members, mismatched: true));
            }
            return merged;
        }

        private static MergedResultSet Build(int ordinal, List<(DatabaseResults Db, ResultSetCapture Set)> members, bool mismatched)
        {
            var result = new MergedResultSet
            {
                Ordinal = ordinal,
                Columns = members[0].Set.Columns,
                Mismatched = mismatched
            };
            foreach (var (db, set) in members)
            {
                result.Sources.Add(db.Server + " / " + db.Database);
                foreach (object[] row in set.Rows)
                    result.Rows.Add(new MergedRow(db.Server, db.Database, row));
            }
            return result;
        }
    }

    internal sealed class ScriptChangeReport
    {
        public bool ParseFailed { get; set; }
        public List<string> Kinds { get; } = new List<string>();
        /// <summary>
        /// A script that could not be parsed is counted as one that may change data.
        /// </summary>
        public bool MayChange => ParseFailed || Kinds.Count > 0;
    }
}
