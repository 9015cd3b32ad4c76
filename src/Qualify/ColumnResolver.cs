using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using EvraTor.Cache;
using EvraTor.Cache.Models;
using EvraTor.IntelliSense;

namespace EvraTor.Qualify
{
    /// <summary>
    /// Gives columns their owners. Qualify prefixes a column with the alias of the table it belongs to; expand
    /// needs the same lookup to write out every column of a star. Both ask one question: for this table, what
    /// columns does it have?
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
        /// Yields a usable context, or - with the reason as the message - nothing. "The database isn't cached
        /// yet" is the common not-ready cause, so the tables are asked for in the background and the caller can
        /// simply run again in a moment.
        /// </summary>
        public static ColumnLookupContext TryCreate(out string notReady)
        {
            notReady = null;
            string connectionString = ConnectionHelper.GetActiveConnectionString();
            string database = ConnectionHelper.GetCurrentDatabaseName();
            if (string.IsNullOrEmpty(connectionString) || string.IsNullOrEmpty(database))
            {
                notReady = "connect the query window first — which table a column belongs to comes from the schema cache.";
                return null;
            }

            SchemaCache cache = SchemaCache.Instance;
            string connKey = cache.GetConnectionKey(connectionString);
            CacheState state = cache.GetState(connKey, database);
            // Only these three states bail out; any other state is treated as answerable, even if
            // some tables are still missing.
            if (state == CacheState.NotLoaded || state == CacheState.Loading || state == CacheState.Error)
            {
                // Loading is only kicked off when nothing is already loading, so repeated calls
                // while a load runs don't queue duplicates; NotLoaded and Error both retry here.
                if (state != CacheState.Loading) cache.LoadDatabaseAsync(connectionString, database, isRefresh: false);
                notReady = "the schema cache for " + database + " is loading — try again in a moment.";
                return null;
            }

            return new ColumnLookupContext(cache, connectionString, connKey, database);
        }

        /// <summary>
        /// The columns of one table, in ordinal order, or null when the table can't be named. Local tables are
        /// answered from <paramref name="localTables"/>; everything else from the schema cache.
        /// </summary>
        public IReadOnlyCollection<string> Lookup(QualifierTableName table, IReadOnlyList<LocalTableScanner.LocalTable> localTables)
        {
            if (table.Server != null) return null; // not something this can reach - no linked-server connections

            // Local tables never reach the schema cache; an unknown local name gives null rather
            // than a fallback to the database.
            if (LocalTableScanner.IsLocalName(table.Name))
            {
                LocalTableScanner.LocalTable local = LocalTableScanner.Find(localTables, table.Name);
                return Names(local != null ? local.Columns : null);
            }

            // A one-part name falls back to the query window's database, and a missing schema to
            // dbo, so "t" and "dbo.t" look up the same entry.
            string database = table.Database ?? _database;
            string schema = table.Schema ?? "dbo";

            // A different database has to have been cached to be answerable. Asking is what loads it.
            if (!string.Equals(database, _database, StringComparison.OrdinalIgnoreCase)
                && _cache.GetState(_connKey, database) == CacheState.NotLoaded)
            {
                _cache.LoadDatabaseAsync(_connectionString, database, isRefresh: false);
                return null;
            }

            var columns = _cache.GetColumns(_connKey, database, schema, table.Name).ToList();
            // System views aren't in the per-database cache, so an empty result under a system
            // schema is retried against the system catalog cache.
            if (columns.Count == 0 && SystemCatalogCache.IsSystemSchema(schema))
                columns = SystemCatalogCache.Instance.GetColumns(_connKey, schema, table.Name).ToList();

            return Names(columns);
        }

        private static IReadOnlyCollection<string> Names(IEnumerable<CachedColumn> columns)
        {
            // Sorted by Ordinal so an expanded star keeps the table's column order. Null and empty
            // both come back as null, so callers need only one "can't name it" check.
            var names = columns == null ? null : columns.OrderBy(c => c.Ordinal).Select(c => c.ColumnName).ToList();
            return names != null && names.Count > 0 ? names : null;
        }
    }

    /// <summary>
    /// A possibly-dotted table name. A four-part linked-server name can't be looked up locally, so
    /// <see cref="Server"/> being non-null is what stops the qualifier touching it.
    /// </summary>
    internal sealed class QualifierTableName
    {
        public QualifierTableName(string server, string database, string schema, string name)
        {
            Server = server;
            Database = database;
            Schema = schema;
            Name = name;
        }

        public string Server { get; }
        public string Database { get; }
        public string Schema { get; }
        public string Name { get; }

        public override string ToString()
        {
            // Absent parts are dropped, so a two-part name prints as "schema.name", with no
            // leading dots.
            return string.Join(".", new[] { Server, Database, Schema, Name }.Where(p => p != null));
        }
    }
}
