using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using EvraTor.Cache.Models;
using EvraTor.Diagnostics;
using Microsoft.Data.SqlClient;

namespace EvraTor.Cache
{
    /// <summary>
    /// The columns of the sys and INFORMATION_SCHEMA views, one set per server: they are the same
    /// in every database, so they are read once, beside the first database loaded there.
    /// </summary>
    internal sealed class SystemCatalogCache
    {
        private static readonly Lazy<SystemCatalogCache> _instance = new Lazy<SystemCatalogCache>(() => new SystemCatalogCache());
        public static SystemCatalogCache Instance => _instance.Value;

        private readonly ConcurrentDictionary<string, Dictionary<string, List<CachedColumn>>> _servers =
            new ConcurrentDictionary<string, Dictionary<string, List<CachedColumn>>>(StringComparer.OrdinalIgnoreCase);

        public static bool IsSystemSchema(string schema) =>
            string.Equals(schema, "sys", StringComparison.OrdinalIgnoreCase)
            || string.Equals(schema, "INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase);

        /// <summary>The view's columns; empty until the server's catalog is loaded, or when it has no such view.</summary>
        public IReadOnlyList<CachedColumn> GetColumns(string key, string schema, string name)
        {
            if (_servers.TryGetValue(key, out var views) && views != null
                && views.TryGetValue(schema + SchemaCache.Sep + name, out var columns))
                return columns;
            return Array.Empty<CachedColumn>();
        }

        /// <summary>Starts the server's one load; a failed load is tried again on the next call.</summary>
        internal void EnsureLoaded(string key, string connectionString)
        {
            if (!_servers.TryAdd(key, null))
                return;
            Task.Run(() =>
            {
                try
                {
                    _servers[key] = Load(connectionString);
                }
                catch (Exception ex)
                {
                    _servers.TryRemove(key, out _);
                    EvraTorLog.Warning("SystemCatalog", "Loading the system views' columns failed", ex);
                }
            });
        }

        private static Dictionary<string, List<CachedColumn>> Load(string connectionString)
        {
            var views = new Dictionary<string, List<CachedColumn>>(StringComparer.OrdinalIgnoreCase);
            using (var connection = SqlConnectionFactory.Create(connectionString))
            using (var command = new SqlCommand(SystemCatalogSql.ObjectsAndColumns, connection))
            {
                connection.Open();
                using (var reader = command.ExecuteReader())
                {
                    // The first result set lists the objects; the columns are in the second.
                    reader.NextResult();
                    while (reader.Read())
                        SchemaCache.Add(views, SchemaCache.ReadColumn(reader, 0));
                }
            }
            return views;
        }
    }
}
