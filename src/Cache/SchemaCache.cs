using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using EvraTor.Cache.Models;
using EvraTor.Diagnostics;
using EvraTor.ScriptCast;
using Microsoft.Data.SqlClient;

namespace EvraTor.Cache
{
    /// <summary>
    /// The columns of each database's tables, views and table-valued functions, loaded once in
    /// the background per connection and database, so the editor commands never wait on a query.
    /// </summary>
    internal sealed class SchemaCache
    {
        private static readonly Lazy<SchemaCache> _instance = new Lazy<SchemaCache>(() => new SchemaCache());
        public static SchemaCache Instance => _instance.Value;

        internal const char Sep = (char)0x1F;

        // Columns are read with COLUMNPROPERTY so servers older than temporal tables answer too.
        private const string ColumnsSql = @"
SELECT s.name, o.name, c.name, c.column_id, t.name, c.max_length, c.precision, c.scale, c.is_nullable,
       c.is_identity, c.is_computed, COLUMNPROPERTY(c.object_id, c.name, 'GeneratedAlwaysType')
FROM sys.columns AS c
JOIN sys.objects AS o ON o.object_id = c.object_id
JOIN sys.schemas AS s ON s.schema_id = o.schema_id
JOIN sys.types AS t ON t.user_type_id = c.user_type_id
WHERE o.type IN ('U', 'V', 'IF', 'TF') AND o.is_ms_shipped = 0
ORDER BY s.name, o.name, c.column_id;";

        private readonly ConcurrentDictionary<string, CacheState> _states = new ConcurrentDictionary<string, CacheState>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, Dictionary<string, List<CachedColumn>>> _columns =
            new ConcurrentDictionary<string, Dictionary<string, List<CachedColumn>>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>One key per server and sign-in, so two logins never share what they may see.</summary>
        public string GetConnectionKey(string connectionString)
        {
            var builder = new SqlConnectionStringBuilder(connectionString);
            return CastServerName.Normalize(builder.DataSource) + Sep + (builder.IntegratedSecurity ? "" : builder.UserID);
        }

        public CacheState GetState(string key, string database) =>
            _states.TryGetValue(key + Sep + database, out var state) ? state : CacheState.NotLoaded;

        /// <summary>
        /// Loads the database's columns in the background. A refresh keeps the loaded columns in
        /// use until the new ones are in.
        /// </summary>
        public Task LoadDatabaseAsync(string connectionString, string database, bool isRefresh = false)
        {
            var key = GetConnectionKey(connectionString);
            var slot = key + Sep + database;
            if (!isRefresh || GetState(key, database) != CacheState.Ready)
                _states[slot] = CacheState.Loading;
            SystemCatalogCache.Instance.EnsureLoaded(key, connectionString);

            return Task.Run(() =>
            {
                try
                {
                    _columns[slot] = Load(new SqlConnectionStringBuilder(connectionString) { InitialCatalog = database }.ConnectionString);
                    _states[slot] = CacheState.Ready;
                }
                catch (Exception ex)
                {
                    _states[slot] = CacheState.Error;
                    EvraTorLog.Warning("SchemaCache", $"Loading the columns of {database} failed", ex);
                }
            });
        }

        /// <summary>The table's columns; empty when it is unknown. Names compare case-insensitively.</summary>
        public IReadOnlyList<CachedColumn> GetColumns(string key, string database, string schema, string table)
        {
            if (_columns.TryGetValue(key + Sep + database, out var tables) && tables.TryGetValue(schema + Sep + table, out var columns))
                return columns;
            return Array.Empty<CachedColumn>();
        }

        private static Dictionary<string, List<CachedColumn>> Load(string connectionString)
        {
            var tables = new Dictionary<string, List<CachedColumn>>(StringComparer.OrdinalIgnoreCase);
            using (var connection = SqlConnectionFactory.Create(connectionString))
            using (var command = new SqlCommand(ColumnsSql, connection))
            {
                connection.Open();
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        Add(tables, ReadColumn(reader, 0), reader.GetBoolean(9), reader.GetBoolean(10),
                            !reader.IsDBNull(11) && Convert.ToInt32(reader.GetValue(11)) != 0);
            }
            return tables;
        }

        /// <summary>
        /// One column from the reader's columns at <paramref name="at"/>: schema, table, column,
        /// column_id, type, max_length, precision, scale, is_nullable (the catalog views' shape).
        /// </summary>
        internal static CachedColumn ReadColumn(SqlDataReader reader, int at) => new CachedColumn
        {
            SchemaName = reader.GetString(at),
            TableName = reader.GetString(at + 1),
            ColumnName = reader.GetString(at + 2),
            Ordinal = reader.GetInt32(at + 3),
            DataType = TypeText(reader.GetString(at + 4), reader.GetInt16(at + 5), reader.GetByte(at + 6), reader.GetByte(at + 7)),
            IsNullable = reader.GetBoolean(at + 8),
        };

        internal static void Add(Dictionary<string, List<CachedColumn>> tables, CachedColumn column, bool identity = false, bool computed = false, bool generatedAlways = false)
        {
            column.IsIdentity = identity;
            column.IsComputed = computed;
            column.IsGeneratedAlways = generatedAlways;
            var slot = column.SchemaName + Sep + column.TableName;
            if (!tables.TryGetValue(slot, out var list))
                tables[slot] = list = new List<CachedColumn>();
            list.Add(column);
        }

        /// <summary>
        /// A type as it is written: sys.columns counts bytes, so a Unicode character type's length
        /// is halved, -1 stands for max, and a time type keeps its scale (left out, it means 7).
        /// </summary>
        internal static string TypeText(string type, short maxLength, byte precision, byte scale)
        {
            if (type?.ToLowerInvariant() is "datetime2" or "time" or "datetimeoffset")
                return $"{type}({scale})";
            int length = maxLength;
            if (length > 0 && (string.Equals(type, "nchar", StringComparison.OrdinalIgnoreCase) || string.Equals(type, "nvarchar", StringComparison.OrdinalIgnoreCase)))
                length /= 2;
            bool exact = string.Equals(type, "decimal", StringComparison.OrdinalIgnoreCase) || string.Equals(type, "numeric", StringComparison.OrdinalIgnoreCase);
            return LinkedServerSql.FormatType(type, exact ? precision : length, scale);
        }
    }
}
