using System.Collections.Generic;
using System.Linq;
using EvraTor.Cache;
using EvraTor.Cache.Models;
using EvraTor.IntelliSense;

namespace EvraTor.Qualify
{
    /// <summary>
    /// The connection-bound schema lookup the column-list controls share — the same cache/connection
    /// readiness IntelliSense uses.
    /// </summary>
    internal sealed class ColumnLookupContext
    {
        private readonly SchemaCache _cache;
        private readonly string _connectionString;
        private readonly string _connKey;
        private readonly string _database;

        private ColumnLookupContext(SchemaCache cache, string connectionString, string connKey, string database)
        {
            _cache = cache;
            _connectionString = connectionString;
            _connKey = connKey;
            _database = database;
        }

        /// <summary>
        /// Null when the window has no connection or its cache isn't usable yet — <paramref name="notReady"/>
        /// carries the reason and the cache gets kicked off loading.
        /// </summary>
        public static ColumnLookupContext TryCreate(out string notReady)
        {
            notReady = null;
            var connectionString = ConnectionHelper.GetActiveConnectionString();
            var database = ConnectionHelper.GetCurrentDatabaseName();
            // Both a connection string and a current database are required.
            if (string.IsNullOrEmpty(connectionString) || string.IsNullOrEmpty(database))
            {
                notReady = "connect the query window first — which table a column belongs to comes from the schema cache.";
                return null;
            }

            var cache = SchemaCache.Instance;
            var connKey = cache.GetConnectionKey(connectionString);
            var state = cache.GetState(connKey, database);
            // All three states return null. NotLoaded and Error start a load, while Loading
            // leaves the running load alone.
            if (state == CacheState.NotLoaded || state == CacheState.Loading || state == CacheState.Error)
            {
                if (state != CacheState.Loading)
                    cache.LoadDatabaseAsync(connectionString, database);
                notReady = $"the schema cache for {database} is loading — try again in a moment.";
                return null;
            }
            return new ColumnLookupContext(cache, connectionString, connKey, database);
        }

        /// <summary>
        /// Ordinal-ordered column names of a written table; null when unresolvable (missing table,
        /// server-qualified, or a database being loaded). Local names (#temp / @table) resolve
        /// through the editor scan; a cross-database target kicks that database's cache off when cold.
        /// </summary>
        public IReadOnlyCollection<string> Lookup(QualifierTableName table, IReadOnlyList<LocalTableScanner.LocalTable> localTables)
            => Names(Columns(table, localTables));

        /// <summary>The columns in ordinal order; same resolution as <see cref="Lookup"/>.</summary>
        public IReadOnlyList<CachedColumn> Columns(QualifierTableName table, IReadOnlyList<LocalTableScanner.LocalTable> localTables)
        {
            // A server-qualified name always resolves to null.
            if (table.Server != null)
                return null; // a linked/other-server table is not in the local cache

            // #temp and @table names bypass the schema cache and come from the editor's
            // local-table scan.
            if (LocalTableScanner.IsLocalName(table.Name))
                return Ordered(LocalTableScanner.Find(localTables, table.Name)?.Columns);

            var database = table.Database ?? _database;
            // An unqualified schema defaults to "dbo".
            var schema = table.Schema ?? "dbo";
            // Another database whose cache was never loaded starts loading and gives null for this
            // call. Any other state, Loading included, goes on to the lookup.
            if (!string.Equals(database, _database, System.StringComparison.OrdinalIgnoreCase)
                && _cache.GetState(_connKey, database) == CacheState.NotLoaded)
            {
                _cache.LoadDatabaseAsync(_connectionString, database);
                return null;
            }

            var columns = _cache.GetColumns(_connKey, database, schema, table.Name);
            // system catalog fallback: sys.*/INFORMATION_SCHEMA.* columns come from the shared system tier
            if (columns.Count == 0 && SystemCatalogCache.IsSystemSchema(schema))
                columns = SystemCatalogCache.Instance.GetColumns(_connKey, schema, table.Name);
            return Ordered(columns);
        }

        private static IReadOnlyList<CachedColumn> Ordered(IEnumerable<CachedColumn> columns)
        {
            var list = columns?.OrderBy(c => c.Ordinal).ToList();
            // An empty result becomes null, so callers test a single case for "nothing to offer".
            return (list == null || list.Count == 0) ? null : list;
        }

        private static IReadOnlyCollection<string> Names(IReadOnlyList<CachedColumn> columns)
            => columns?.Select(c => c.ColumnName).ToList();
    }
}
