/*
 * Finds a named table, view, module or synonym in the database a connection points at, and turns
 * it into script text. ResolveObject parses the name with SynonymTarget and switches the catalog
 * when the name carries a database. It returns the best match with its schema, type, database and,
 * for a trigger, its parent table. GetSchemaScript returns OBJECT_DEFINITION for a module. Only
 * when that is null and the object is a user table does it build a CREATE TABLE from catalog
 * columns on the same open connection. Each call opens and disposes its own connection.
 */
using System;
using System.Collections.Generic;
using System.Text;
using EvraTor.Cache;
using EvraTor.Export;
using Microsoft.Data.SqlClient;

namespace EvraTor
{
    /// <summary>Looks objects up in the connected database and scripts their definitions.</summary>
    internal static class SchemaQueryService
    {
        /// <summary>
        /// Filled from one row of ResolveSql, with database NULLs mapped to null.
        /// </summary>
        internal sealed class ResolvedObject
        {
            /// <summary>[database].[schema].[name], so the script is read from the object's own database.</summary>
            public string QualifiedName { get; set; }
            public string Schema { get; set; }
            public string Name { get; set; }
            public string Database { get; set; }
            /// <summary>The sys.objects type code, e.g. "U", "V", "P", "TR".</summary>
            public string Type { get; set; }
            /// <summary>For a trigger, the table it is on; null otherwise.</summary>
            public string ParentSchema { get; set; }
            /// <summary>
            /// Set together with ParentSchema from the same left join; both are null when the
            /// object has no parent.
            /// </summary>
            public string ParentName { get; set; }
        }

        // Without a schema, the caller's default schema wins, then dbo, as SQL Server resolves names.
        private const string ResolveSql = @"
SELECT TOP (1) s.name, o.name, RTRIM(o.type), DB_NAME(), ps.name, po.name
FROM sys.objects AS o
JOIN sys.schemas AS s ON s.schema_id = o.schema_id
LEFT JOIN sys.objects AS po ON po.object_id = o.parent_object_id AND o.parent_object_id <> 0
LEFT JOIN sys.schemas AS ps ON ps.schema_id = po.schema_id
WHERE o.name = @name AND (@schema IS NULL OR s.name = @schema)
  AND o.type IN ('U', 'V', 'P', 'PC', 'X', 'FN', 'IF', 'TF', 'FS', 'FT', 'TR', 'SN')
ORDER BY CASE WHEN s.name = SCHEMA_NAME() THEN 0 WHEN s.name = N'dbo' THEN 1 ELSE 2 END;";

        /// <summary>
        /// Left joins add the identity seed and increment, the computed expression and the default
        /// definition, each null when absent. Rows come in column_id order, so the CREATE TABLE
        /// keeps declaration order. ColumnDefinition reads these columns by position.
        /// </summary>
        private const string ColumnsSql = @"
SELECT c.name, t.name, c.max_length, c.precision, c.scale, c.is_nullable,
       ic.seed_value, ic.increment_value, cc.definition, dc.definition
FROM sys.columns AS c
JOIN sys.types AS t ON t.user_type_id = c.user_type_id
LEFT JOIN sys.identity_columns AS ic ON ic.object_id = c.object_id AND ic.column_id = c.column_id
LEFT JOIN sys.computed_columns AS cc ON cc.object_id = c.object_id AND cc.column_id = c.column_id
LEFT JOIN sys.default_constraints AS dc ON dc.parent_object_id = c.object_id AND dc.parent_column_id = c.column_id
WHERE c.object_id = OBJECT_ID(@name)
ORDER BY c.column_id;";

        /// <summary>Null when no table, view, module or synonym of that name is visible.</summary>
        public static ResolvedObject ResolveObject(string connectionString, string name)
        {
            // A name that does not parse returns null without opening a connection.
            var parts = SynonymTarget.Parse(name);
            if (parts == null)
                return null;

            // A database part redirects the whole connection, so DB_NAME() in the query reports
            // that database.
            using (var connection = SqlConnectionFactory.Create(InDatabase(connectionString, parts.Database)))
            using (var command = new SqlCommand(ResolveSql, connection))
            {
                // nvarchar(128) is the length of a SQL Server identifier.
                command.Parameters.Add("@name", System.Data.SqlDbType.NVarChar, 128).Value = parts.Name;
                // A missing schema is sent as DBNull, which turns the schema filter off.
                command.Parameters.Add("@schema", System.Data.SqlDbType.NVarChar, 128).Value = (object)parts.Schema ?? DBNull.Value;
                connection.Open();
                using (var reader = command.ExecuteReader())
                {
                    // No row means no object of an accepted type has that name.
                    if (!reader.Read())
                        return null;
                    // Ordinals follow the SELECT list of ResolveSql.
                    string Text(int i) => reader.IsDBNull(i) ? null : reader.GetString(i);
                    var resolved = new ResolvedObject
                    {
                        Schema = Text(0), Name = Text(1), Type = Text(2), Database = Text(3),
                        ParentSchema = Text(4), ParentName = Text(5)
                    };
                    // Built from the names the catalog returned rather than the caller's spelling.
                    resolved.QualifiedName = ExportStatements.Quote(resolved.Database) + "."
                        + ExportStatements.Quote(resolved.Schema) + "." + ExportStatements.Quote(resolved.Name);
                    return resolved;
                }
            }
        }

        /// <summary>The module's definition, or a CREATE TABLE for a table; null when there is none to read.</summary>
        public static string GetSchemaScript(string connectionString, string qualifiedName)
        {
            var parts = SynonymTarget.Parse(qualifiedName);
            if (parts == null)
                return null;
            // Without a schema, dbo is assumed. The database part is left out because the
            // connection already points at that database.
            string objectName = ExportStatements.Quote(parts.Schema ?? "dbo") + "." + ExportStatements.Quote(parts.Name);

            using (var connection = SqlConnectionFactory.Create(InDatabase(connectionString, parts.Database)))
            {
                connection.Open();
                // One round trip returns both the module text and whether the object is a user
                // table. OBJECT_DEFINITION is null for tables and for names that do not exist.
                using (var command = new SqlCommand("SELECT OBJECT_DEFINITION(OBJECT_ID(@name)), OBJECTPROPERTY(OBJECT_ID(@name), 'IsUserTable');", connection))
                {
                    command.Parameters.Add("@name", System.Data.SqlDbType.NVarChar, 600).Value = objectName;
                    using (var reader = command.ExecuteReader())
                    {
                        if (!reader.Read())
                            return null;
                        // A module's text is returned as stored; the table path below is never
                        // reached for it.
                        if (!reader.IsDBNull(0))
                            return reader.GetString(0);
                        // A null property means the object does not exist. Any other object
                        // without a definition that is not a table, such as a synonym, also ends
                        // here.
                        if (reader.IsDBNull(1) || reader.GetInt32(1) != 1)
                            return null;
                    }
                }

                // The first reader is already disposed, as a connection without MARS allows only
                // one open reader.
                var columns = new List<string>();
                using (var command = new SqlCommand(ColumnsSql, connection))
                {
                    command.Parameters.Add("@name", System.Data.SqlDbType.NVarChar, 600).Value = objectName;
                    using (var reader = command.ExecuteReader())
                        while (reader.Read())
                            columns.Add(ColumnDefinition(reader));
                }
                // Each column goes on its own indented line, separated by commas. No constraints
                // or indexes other than column defaults are scripted.
                return "CREATE TABLE " + objectName + "\r\n(\r\n    " + string.Join(",\r\n    ", columns) + "\r\n);\r\n";
            }
        }

        /// <summary>
        /// A computed column becomes "name AS expression" with nothing added. Otherwise the type,
        /// an optional IDENTITY(seed, increment), the nullability and an optional DEFAULT follow in
        /// that order.
        /// </summary>
        private static string ColumnDefinition(SqlDataReader reader)
        {
            var sb = new StringBuilder(ExportStatements.Quote(reader.GetString(0)));
            if (!reader.IsDBNull(8))
                return sb.Append(" AS ").Append(reader.GetString(8)).ToString();

            // In the catalog max_length is smallint and precision and scale are tinyint, hence
            // GetInt16 and GetByte. TypeText turns byte lengths into declared ones: nvarchar with
            // 100 bytes gives nvarchar(50).
            sb.Append(' ').Append(SchemaCache.TypeText(reader.GetString(1), reader.GetInt16(2), reader.GetByte(3), reader.GetByte(4)));
            if (!reader.IsDBNull(6))
                sb.Append(" IDENTITY(").Append(reader.GetValue(6)).Append(", ").Append(reader.GetValue(7)).Append(')');
            sb.Append(reader.GetBoolean(5) ? " NULL" : " NOT NULL");
            if (!reader.IsDBNull(9))
                sb.Append(" DEFAULT ").Append(reader.GetString(9));
            return sb.ToString();
        }

        /// <summary>The connection string pointed at another database when a name carries one.</summary>
        private static string InDatabase(string connectionString, string database)
        {
            // Null or empty keeps the connection's own catalog.
            if (string.IsNullOrEmpty(database))
                return connectionString;
            return new SqlConnectionStringBuilder(connectionString) { InitialCatalog = database }.ConnectionString;
        }
    }
}
