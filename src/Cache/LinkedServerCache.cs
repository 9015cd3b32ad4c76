/*
 * Caches linked-server metadata in independent slots: the server list of a connection, the
 * databases of each server, the objects of each database and the columns of each table. Each slot
 * is keyed by a kind letter ("s", "d", "o" or "c") followed by its path parts. The Ensure methods
 * create a slot, start at most one background load for it and return true only once it is Ready.
 * The Get methods return data only from Ready slots and otherwise return empty lists. A finished
 * load marks its slot Ready or Failed and raises Changed; only Refresh, RefreshDatabase or Clear
 * removes a Loading or Failed slot so that it can load again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using EvraTor.Cache.Models;
using EvraTor.Diagnostics;

namespace EvraTor.Cache
{
    /// <summary>
    /// Background cache of the linked-server tree.
    ///
    /// Loading a linked-server branch means running <c>sys.sp_catalogs</c> /
    /// <c>sys.sp_tables_ex</c> / <c>sys.sp_columns_ex</c> against the remote server, which can be
    /// slow and error-prone (no data access, missing permissions).
    ///
    /// Each branch is an independent, lazily-started slot: asking for a branch kicks off its load,
    /// and <see cref="Changed"/> is raised when the data lands. Failures are cached too, so a dead
    /// server is reported once rather than on every request.
    /// </summary>
    internal sealed class LinkedServerCache
    {
        /// <summary>
        /// Lazy uses its default thread-safe mode here, so concurrent first calls to Instance still
        /// build exactly one cache.
        /// </summary>
        private static readonly Lazy<LinkedServerCache> _instance = new Lazy<LinkedServerCache>(() => new LinkedServerCache());
        public static LinkedServerCache Instance => _instance.Value;

        /// <summary>
        /// The ASCII unit separator joins the key parts so Split can take them apart again; the
        /// parts are assumed not to contain this character.
        /// </summary>
        private const char Sep = (char)0x1F;

        /// <summary>
        /// Keys compare case-insensitively, so the same path spelled "Srv" or "srv" shares one
        /// slot.
        /// </summary>
        private readonly ConcurrentDictionary<string, Slot> _slots = new ConcurrentDictionary<string, Slot>(StringComparer.OrdinalIgnoreCase);

        // Latest connection string seen for each connection key, so refreshes can reload
        // without one being passed in.
        private readonly ConcurrentDictionary<string, string> _connectionStrings = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Raised whenever cached data changes; on the thread pool when a load completes.</summary>
        public event EventHandler Changed;

        /// <summary>
        /// Holds a slot's mutable state; every read and write locks the Slot instance itself.
        /// </summary>
        private sealed class Slot
        {
            public LinkedLoadState State;
            /// <summary>
            /// Holds the List of the slot's kind, for example List&lt;LinkedServerInfo&gt; for "s"
            /// keys; Get reads it with an 'as' cast.
            /// </summary>
            public object Value;
            public string Error;     // when State == Failed
            /// <summary>
            /// Set only when a load succeeds; it stays null for Failed slots.
            /// </summary>
            public DateTime? LoadedUtc;
        }

        /// <summary>
        /// The constructor is private, so Instance is the only way to get the cache.
        /// </summary>
        private LinkedServerCache()
        {
        }

        // -------------------------------------------------------------
        // Public API
        // -------------------------------------------------------------

        /// <summary>
        /// Makes sure the linked-server list of a connection is cached. Non-blocking: when this
        /// returns <c>false</c> the caller should look at <see cref="GetServersState"/>.
        /// </summary>
        public bool EnsureServers(string connectionString, string connectionKey)
        {
            // For a connection key "main", the slot key is "s", the separator, then "main".
            return Ensure(Key("s", connectionKey), connectionKey, connectionString,
                          cs => LoadServers(cs));
        }

        public IReadOnlyList<LinkedServerInfo> GetServers(string connectionKey)
        {
            var list = Get<List<LinkedServerInfo>>(Key("s", connectionKey));
            // Returns an empty list, never null, while the slot is missing, loading or failed.
            return list ?? (IReadOnlyList<LinkedServerInfo>)Array.Empty<LinkedServerInfo>();
        }

        public LinkedServerInfo FindServer(string connectionKey, string name)
        {
            // A null or empty name returns null without reading the cache.
            if (string.IsNullOrEmpty(name)) return null;
            return GetServers(connectionKey).FirstOrDefault(
                s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public bool EnsureDatabases(string connectionString, string connectionKey, string server)
        {
            // LoadDatabases is an instance method because it needs the connection key to look up
            // the server's data-access flag in the cached server list.
            return Ensure(Key("d", connectionKey, server), connectionKey, connectionString,
                          cs => LoadDatabases(cs, connectionKey, server));
        }

        public IReadOnlyList<string> GetDatabases(string connectionKey, string server)
        {
            return Get<List<string>>(Key("d", connectionKey, server)) ?? (IReadOnlyList<string>)Array.Empty<string>();
        }

        public bool EnsureObjects(string connectionString, string connectionKey, string server, string database)
        {
            return Ensure(Key("o", connectionKey, server, database), connectionKey, connectionString,
                          cs => LoadObjects(cs, server, database));
        }

        public IReadOnlyList<LinkedObject> GetObjects(string connectionKey, string server, string database)
        {
            return Get<List<LinkedObject>>(Key("o", connectionKey, server, database))
                   ?? (IReadOnlyList<LinkedObject>)Array.Empty<LinkedObject>();
        }

        /// <summary>
        /// Makes sure the columns of one remote table are cached, using
        /// <c>sys.sp_columns_ex</c>.
        /// </summary>
        public bool EnsureColumns(string connectionString, string connectionKey,
                                  string server, string database, string schema, string table)
        {
            // Column keys have six parts, which is the shape the default branch of Describe
            // expects.
            return Ensure(Key("c", connectionKey, server, database, schema, table), connectionKey, connectionString,
                          cs => LoadColumns(cs, server, database, schema, table));
        }

        public IReadOnlyList<CachedColumn> GetColumns(string connectionKey, string server, string database, string schema, string table)
        {
            return Get<List<CachedColumn>>(Key("c", connectionKey, server, database, schema, table))
                   ?? (IReadOnlyList<CachedColumn>)Array.Empty<CachedColumn>();
        }

        /// <summary>Connection keys that have a server list slot.</summary>
        public IReadOnlyList<string> ConnectionKeys
        {
            get
            {
                // Lists every connection that has a server-list slot in any state, including
                // Loading and Failed.
                return _slots.Keys
                    .Select(Split)
                    .Where(p => p[0] == "s")
                    .Select(p => p[1])
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
        }

        public string GetConnectionString(string connectionKey)
        {
            string value;
            // A null key is checked first because ConcurrentDictionary throws on null keys.
            return connectionKey != null && _connectionStrings.TryGetValue(connectionKey, out value) ? value : null;
        }

        public LinkedLoadState GetServersState(string connectionKey, out string error)
        {
            DateTime? ignored;
            // The load time is not needed for the server list, so it is discarded.
            return StateOf(Key("s", connectionKey), out error, out ignored);
        }

        /// <summary>
        /// Flattens everything cached for a connection into the renderable tree shape
        /// (cached servers → databases → objects, plus column state).
        /// </summary>
        public IReadOnlyList<LinkedServerSnapshot> GetSnapshot(string connectionKey)
        {
            var result = new List<LinkedServerSnapshot>();
            // Splits the keys once, up front; slots added while the snapshot is being built are
            // not included.
            var keys = _slots.Keys.Select(Split).ToList();
            // Covers only servers from a Ready server list; when that list is not Ready, the
            // snapshot is empty.
            foreach (var server in GetServers(connectionKey))
            {
                var snapshot = new LinkedServerSnapshot { Server = server };
                string error;
                DateTime? loadedUtc;
                snapshot.DatabasesState = StateOf(Key("d", connectionKey, server.Name), out error, out loadedUtc);
                snapshot.DatabasesError = error;
                snapshot.DatabasesLoadedUtc = loadedUtc;

                // Cached object branches can also name databases that the database list lacks.
                var databaseNames = new List<string>(GetDatabases(connectionKey, server.Name));
                // Adds databases that have object slots but are missing from the database list.
                // For example, after RefreshDatabase loads "Sales" objects while the database list
                // failed, "Sales" still appears.
                foreach (var parts in keys)
                {
                    if (parts[0] == "o" && Same(parts[1], connectionKey) && Same(parts[2], server.Name)
                        && !databaseNames.Contains(parts[3], StringComparer.OrdinalIgnoreCase))
                    {
                        databaseNames.Add(parts[3]);
                    }
                }

                // The combined names are sorted case-insensitively, so names merged from object
                // slots take their sorted places.
                snapshot.Databases = databaseNames
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                    .Select(db =>
                    {
                        var dbSnap = new LinkedDatabaseSnapshot { Name = db };
                        string objError;
                        DateTime? objLoaded;
                        dbSnap.ObjectsState = StateOf(Key("o", connectionKey, server.Name, db), out objError, out objLoaded);
                        dbSnap.ObjectsError = objError;
                        // GetObjects is empty unless the object slot is Ready, so the counts stay
                        // zero while loading or after a failure. Synonyms fall into OtherCount.
                        foreach (var o in GetObjects(connectionKey, server.Name, db))
                        {
                            if (string.Equals(o.Type, "TABLE", StringComparison.OrdinalIgnoreCase)) dbSnap.TableCount++;
                            else if (string.Equals(o.Type, "VIEW", StringComparison.OrdinalIgnoreCase)) dbSnap.ViewCount++;
                            else dbSnap.OtherCount++;
                        }
                        // Counts only column slots that are Ready under this server and database;
                        // Key(p) rejoins the split parts into the original key so StateOf can look
                        // it up.
                        dbSnap.TablesWithColumns = keys.Count(p =>
                            p[0] == "c" && Same(p[1], connectionKey) && Same(p[2], server.Name)
                            && Same(p[3], db) && StateOf(Key(p), out _, out _) == LinkedLoadState.Ready);
                        return dbSnap;
                    })
                    .ToList();

                result.Add(snapshot);
            }
            return result;
        }

        // -------------------------------------------------------------
        // Refresh / invalidation
        // -------------------------------------------------------------

        /// <summary>Drops cached branches and reloads them.</summary>
        public void Refresh(string connectionKey, string server, bool reloadDatabases, string connectionString = null)
        {
            // The new connection string is stored first, so the reload below can use it.
            RememberConnection(connectionKey, connectionString);
            foreach (var key in _slots.Keys.ToList())
            {
                var parts = Split(key);
                // With no server given, only the server-list slot is dropped, and cached
                // databases, objects and columns stay. With a server given, its "d", "o" and "c"
                // slots are dropped and the server list is kept.
                bool under = server == null
                    ? parts[0] == "s" && Same(parts[1], connectionKey)
                    : parts[0] != "s" && Same(parts[1], connectionKey) && Same(parts[2], server);
                if (under) _slots.TryRemove(key, out _);
            }

            // This can be null when no connection string was ever remembered; Ensure then leaves a
            // NotLoaded slot that a later call with a string will load.
            var cs = GetConnectionString(connectionKey);
            // When reloadDatabases is false, nothing reloads here, and the dropped branches load
            // on their next Ensure call.
            if (server == null)
                EnsureServers(cs, connectionKey);
            else if (reloadDatabases)
                EnsureDatabases(cs, connectionKey, server);

            // This event is raised synchronously on the caller's thread, unlike the thread-pool
            // event that follows a load.
            Changed?.Invoke(this, EventArgs.Empty);
        }

        public void RefreshDatabase(string connectionKey, string server, string database, string connectionString = null)
        {
            RememberConnection(connectionKey, connectionString);
            foreach (var key in _slots.Keys.ToList())
            {
                var parts = Split(key);
                // Drops the object slot and every column slot of one database, but keeps that
                // server's database list.
                if ((parts[0] == "o" || parts[0] == "c") && Same(parts[1], connectionKey)
                    && Same(parts[2], server) && Same(parts[3], database))
                {
                    _slots.TryRemove(key, out _);
                }
            }
            EnsureObjects(GetConnectionString(connectionKey), connectionKey, server, database);
            Changed?.Invoke(this, EventArgs.Empty);
        }

        public void Clear()
        {
            // The remembered connection strings are kept, so later refreshes can still reload
            // without a string being passed in.
            _slots.Clear();
            Changed?.Invoke(this, EventArgs.Empty);
        }

        // -------------------------------------------------------------
        // Core machinery
        // -------------------------------------------------------------

        private bool Ensure<T>(string key, string connectionKey, string connectionString, Func<string, T> load) where T : class
        {
            // An empty connection key returns false and creates no slot.
            if (string.IsNullOrEmpty(connectionKey)) return false;
            RememberConnection(connectionKey, connectionString);

            // When two threads race, GetOrAdd can build a spare Slot, but both threads get the
            // same stored instance to lock.
            Slot slot = _slots.GetOrAdd(key, _ => new Slot());
            // The check and the move to Loading happen under one lock, so only one caller starts a
            // load for a slot.
            lock (slot)
            {
                if (slot.State == LinkedLoadState.Ready) return true;
                // Loading and Failed slots, and calls without a connection string, return false
                // without starting a load. A Failed slot stays Failed until it is removed.
                if (slot.State != LinkedLoadState.NotLoaded || string.IsNullOrEmpty(connectionString))
                    return false;
                slot.State = LinkedLoadState.Loading;
            }

            // The load writes to the captured slot object. If a refresh removed that slot from
            // _slots in the meantime, readers no longer see the result, although Changed still
            // fires.
            Task.Run(() =>
            {
                T loaded = null;
                string error = null;
                try
                {
                    // Uses the connection string passed to Ensure, not the remembered one.
                    loaded = load(connectionString);
                }
                catch (Exception ex)
                {
                    // Only the exception message is kept; it becomes the slot's Error.
                    error = ex.Message;
                    EvraTorLog.Info("LinkedServers", $"{Describe(key)} failed: {ex.Message}");
                }

                lock (slot)
                {
                    // A load that returns null still counts as Ready, and Get then yields null,
                    // which callers turn into an empty list.
                    if (error == null)
                    {
                        slot.Value = loaded;
                        slot.LoadedUtc = DateTime.UtcNow;
                        slot.State = LinkedLoadState.Ready;
                    }
                    else
                    {
                        slot.Error = error;
                        slot.State = LinkedLoadState.Failed;
                    }
                }

                // Raised after the lock is released, on a thread-pool thread.
                Changed?.Invoke(this, EventArgs.Empty);
            });
            // Returns false even when the load finishes quickly; callers learn of the result
            // through Changed.
            return false;
        }

        private void RememberConnection(string connectionKey, string connectionString)
        {
            // Empty values are ignored, so a call without a connection string never erases one
            // remembered earlier.
            if (!string.IsNullOrEmpty(connectionKey) && !string.IsNullOrEmpty(connectionString))
                _connectionStrings[connectionKey] = connectionString;
        }

        /// <summary>The cached list of a <c>key</c>, or null unless it is Ready.</summary>
        private T Get<T>(string key) where T : class
        {
            if (!_slots.TryGetValue(key, out var slot)) return null;
            lock (slot)
            {
                // The 'as' cast gives null if the stored value is not a T.
                return slot.State == LinkedLoadState.Ready ? slot.Value as T : null;
            }
        }

        private LinkedLoadState StateOf(string key, out string error, out DateTime? loadedUtc)
        {
            error = null;
            loadedUtc = null;
            // A missing slot reports NotLoaded with a null error and a null load time.
            if (!_slots.TryGetValue(key, out var slot)) return LinkedLoadState.NotLoaded;
            lock (slot)
            {
                error = slot.Error;
                loadedUtc = slot.LoadedUtc;
                return slot.State;
            }
        }

        /// <summary>
        /// Null parts become empty strings. For example, Key("c", "main", "R1", "Sales", null,
        /// "Orders") leaves the schema part empty.
        /// </summary>
        private static string Key(params string[] parts) => string.Join(Sep.ToString(), parts.Select(p => p ?? ""));

        private static string[] Split(string key) => key.Split(Sep);

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Builds readable text for failure log lines; the default branch handles "c" keys and
        /// reads parts 2 to 5.
        /// </summary>
        private static string Describe(string key)
        {
            var p = Split(key);
            switch (p[0])
            {
                case "s": return $"Linked server list on {p[1]}";
                case "d": return $"Databases of linked server [{p[2]}] on {p[1]}";
                case "o": return $"Objects of [{p[2]}].[{p[3]}] on {p[1]}";
                default: return $"Columns of [{p[2]}].[{p[3]}].[{p[4]}].[{p[5]}] on {p[1]}";
            }
        }

        // -------------------------------------------------------------
        // Remote loaders
        // -------------------------------------------------------------

        private static List<LinkedServerInfo> LoadServers(string connectionString)
        {
            // Reads the linked-server list from the local sys.servers table with a 15-second
            // timeout, not from any remote server.
            var servers = new List<LinkedServerInfo>();
            using (var connection = SqlConnectionFactory.Create(connectionString))
            {
                connection.Open();
                using (var cmd = new SqlCommand(LinkedServerSql.Servers, connection)
                {
                    CommandTimeout = 15
                })
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // The name column is read without a null check. Product, provider and data
                        // source map DBNull to null, and the two flags map DBNull to false.
                        servers.Add(new LinkedServerInfo
                        {
                            Name = reader.GetString(0),
                            Product = reader.IsDBNull(1) ? null : reader.GetString(1),
                            Provider = reader.IsDBNull(2) ? null : reader.GetString(2),
                            DataSource = reader.IsDBNull(3) ? null : reader.GetString(3),
                            IsDataAccessEnabled = !reader.IsDBNull(4) && reader.GetBoolean(4),
                            IsRpcOutEnabled = !reader.IsDBNull(5) && reader.GetBoolean(5)
                        });
                    }
                }
                return servers;
            }
        }

        private List<string> LoadDatabases(string connectionString, string connectionKey, string server)
        {
            // Skip servers known to have data access disabled instead of opening a
            // connection that is certain to fail. "data access" is the prerequisite for every
            // catalog procedure.
            var info = FindServer(connectionKey, server);
            // When the server list is not Ready, or does not contain the server, info is null and
            // the remote call is tried anyway. The exception reaches Ensure's catch, so the slot
            // turns Failed with this message.
            if (info != null && !info.IsDataAccessEnabled)
                throw new InvalidOperationException("Data access is not enabled for this linked server (sp_serveroption 'data access').");

            var databases = new List<string>();
            using (var connection = SqlConnectionFactory.Create(connectionString))
            {
                connection.Open();
                using (var cmd = new SqlCommand("sys.sp_catalogs", connection)
                {
                    CommandType = CommandType.StoredProcedure,
                    CommandTimeout = LinkedServerSql.RemoteTimeoutSeconds
                })
                {
                    // The server name is passed as a parameter, not spliced into the command text.
                    cmd.Parameters.AddWithValue("@server_name", server);
                    using (var reader = cmd.ExecuteReader())
                    {
                        // The column is found by name, so the code does not depend on its position
                        // in the result.
                        int nameIndex = reader.GetOrdinal("CATALOG_NAME");
                        while (reader.Read())
                        {
                            // Rows with a null catalog name are skipped.
                            if (!reader.IsDBNull(nameIndex)) databases.Add(reader.GetString(nameIndex));
                        }
                    }
                }
            }
            // Sorted case-insensitively, matching the order that GetSnapshot uses.
            databases.Sort(StringComparer.OrdinalIgnoreCase);
            return databases;
        }

        private static List<LinkedObject> LoadObjects(string connectionString, string server, string database)
        {
            var objects = new List<LinkedObject>();
            using (var connection = SqlConnectionFactory.Create(connectionString))
            {
                connection.Open();
                using (var cmd = new SqlCommand("sys.sp_tables_ex", connection)
                {
                    CommandType = CommandType.StoredProcedure,
                    CommandTimeout = LinkedServerSql.RemoteTimeoutSeconds
                })
                {
                    cmd.Parameters.AddWithValue("@table_server", server);
                    cmd.Parameters.AddWithValue("@table_catalog", database);
                    using (var reader = cmd.ExecuteReader())
                    {
                        int schemaIndex = reader.GetOrdinal("TABLE_SCHEM");
                        int nameIndex = reader.GetOrdinal("TABLE_NAME");
                        int typeIndex = reader.GetOrdinal("TABLE_TYPE");
                        while (reader.Read())
                        {
                            string schema = reader.IsDBNull(schemaIndex) ? null : reader.GetString(schemaIndex);
                            string type = reader.IsDBNull(typeIndex) ? null : reader.GetString(typeIndex);
                            // Rows without a name are skipped, and so are rows that IsUserObject
                            // rejects: "sys" or "INFORMATION_SCHEMA" schemas and types other than
                            // TABLE, VIEW or SYNONYM.
                            if (reader.IsDBNull(nameIndex) || !LinkedServerSql.IsUserObject(schema, type)) continue;
                            // The type cannot be null here because IsUserObject accepts only the
                            // three named types. Upper-casing it lets the snapshot's TABLE and
                            // VIEW counts match.
                            objects.Add(new LinkedObject
                            {
                                Schema = schema,
                                Name = reader.GetString(nameIndex),
                                Type = type.ToUpperInvariant()
                            });
                        }
                    }
                }
            }
            return objects;
        }

        private static List<CachedColumn> LoadColumns(string connectionString, string server, string database, string schema, string table)
        {
            var result = new List<CachedColumn>();
            using (var connection = SqlConnectionFactory.Create(connectionString))
            {
                connection.Open();
                using (var cmd = new SqlCommand("sys.sp_columns_ex", connection)
                {
                    CommandType = CommandType.StoredProcedure,
                    CommandTimeout = LinkedServerSql.RemoteTimeoutSeconds
                })
                {
                    cmd.Parameters.AddWithValue("@table_server", server);
                    // A null database or schema is sent as DBNull, because AddWithValue with a
                    // plain null would not send a value.
                    cmd.Parameters.AddWithValue("@table_catalog", (object)database ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@table_schema", (object)schema ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@table_name", table);
                    using (var reader = cmd.ExecuteReader())
                    {
                        int schemaIndex = reader.GetOrdinal("TABLE_SCHEM");
                        int tableIndex = reader.GetOrdinal("TABLE_NAME");
                        int columnIndex = reader.GetOrdinal("COLUMN_NAME");
                        int typeIndex = reader.GetOrdinal("TYPE_NAME");
                        int sizeIndex = reader.GetOrdinal("COLUMN_SIZE");
                        int digitsIndex = reader.GetOrdinal("DECIMAL_DIGITS");
                        int nullableIndex = reader.GetOrdinal("IS_NULLABLE");
                        int ordinalIndex = reader.GetOrdinal("ORDINAL_POSITION");
                        while (reader.Read())
                        {
                            string returnedTable = reader.IsDBNull(tableIndex) ? null : reader.GetString(tableIndex);
                            // Keeps only rows whose table name equals the requested name, ignoring
                            // case.
                            if (!string.Equals(returnedTable, table, StringComparison.OrdinalIgnoreCase)) continue;
                            // The returned schema is checked only when a schema was requested;
                            // otherwise rows from any schema are kept.
                            if (schema != null)
                            {
                                string returnedSchema = reader.IsDBNull(schemaIndex) ? null : reader.GetString(schemaIndex);
                                if (!string.Equals(returnedSchema, schema, StringComparison.OrdinalIgnoreCase)) continue;
                            }

                            // SchemaName and TableName store the requested values, not the
                            // returned ones, so SchemaName is null when no schema was given. A
                            // null ordinal falls back to the count so far plus one, so a third
                            // kept row with a null ordinal gets 3. Nullability is true only when
                            // the value, turned into a trimmed string, equals "YES" ignoring case.
                            result.Add(new CachedColumn
                            {
                                SchemaName = schema,
                                TableName = table,
                                ColumnName = reader.GetString(columnIndex),
                                Ordinal = (int)(IntOrNull(reader, ordinalIndex) ?? result.Count + 1),
                                DataType = LinkedServerSql.FormatType(
                                    reader.IsDBNull(typeIndex) ? null : reader.GetString(typeIndex),
                                    IntOrNull(reader, sizeIndex), IntOrNull(reader, digitsIndex)),
                                IsNullable = !reader.IsDBNull(nullableIndex)
                                             && string.Equals(Convert.ToString(reader.GetValue(nullableIndex)).Trim(), "YES", StringComparison.OrdinalIgnoreCase)
                            });
                        }
                        // Orders the columns by Ordinal. List.Sort is not stable, so the order of
                        // rows with equal ordinals is unspecified.
                        result.Sort((a, b) => a.Ordinal.CompareTo(b.Ordinal));
                        return result;
                    }
                }
            }
        }

        /// <summary>
        /// Convert.ToInt32 accepts short, int or long values. A value outside the int range throws,
        /// which turns the slot Failed.
        /// </summary>
        private static int? IntOrNull(SqlDataReader reader, int ordinal) =>
            reader.IsDBNull(ordinal) ? (int?)null : Convert.ToInt32(reader.GetValue(ordinal));
    }
}
