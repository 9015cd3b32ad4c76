using System;

namespace EvraTor.Cache
{
    /// <summary>
    /// Shared T-SQL and post-processing for the linked-server tree, used by the background
    /// cache (<see cref="LinkedServerCache"/>).
    ///
    /// Listing a linked server's content is not a metadata query against the local catalog — it
    /// runs the remote catalog procedures:
    /// <code>
    /// sys.sp_catalogs      @server_name = 'RemoteSrv'                       -- databases
    /// sys.sp_tables_ex     @table_server, @table_catalog                    -- objects
    /// sys.sp_columns_ex    @table_server, @table_catalog, @table_schema,
    ///                      @table_name                                      -- columns
    /// </code>
    /// Each call opens a connection to the linked server, so results are cached.
    /// </summary>
    internal static class LinkedServerSql
    {
        /// <summary>All linked servers on the connected instance.</summary>
        public const string Servers =
            "\r\n        SELECT name, product, provider, data_source, is_data_access_enabled, is_rpc_out_enabled"
            + "\r\n        FROM sys.servers"
            + "\r\n        WHERE is_linked = 1"
            + "\r\n        ORDER BY name";

        /// <summary>Command timeout for the remote catalog procedures.</summary>
        public const int RemoteTimeoutSeconds = 30;

        public static bool IsUserObject(string schema, string type)
        {
            // System schemas are excluded no matter the object type, so their views do not fill
            // the tree.
            if (string.Equals(schema, "sys", StringComparison.OrdinalIgnoreCase)
                || string.Equals(schema, "INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase))
                return false;

            // Any other type, including a null type, is treated as not a user object and is
            // dropped.
            return string.Equals(type, "TABLE", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(type, "VIEW", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(type, "SYNONYM", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Renders a SQL type as
        /// <c>decimal(18,2)</c>, <c>varchar(50)</c>, <c>varchar(max)</c>.
        /// Character and binary types are detected by name.
        /// </summary>
        public static string FormatType(string typeName, int? size, int? digits)
        {
            if (string.IsNullOrWhiteSpace(typeName)) return "";
            string t = typeName.Trim();
            // A name that already has a length, such as "varchar(20)", is returned unchanged.
            if (t.IndexOf('(') >= 0) return t;

            string lower = t.ToLowerInvariant();
            if (lower == "decimal" || lower == "numeric")
                return size > 0 ? $"{t}({size},{digits ?? 0})" : t;

            if (lower.Contains("char") || lower.Contains("binary"))
                return size.HasValue && size.Value > 0 && size.Value <= 8000 ? $"{t}({size})" : t + "(max)";

            return t;
        }
    }
}
