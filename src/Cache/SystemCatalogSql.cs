/*
 * Holds a two-statement batch that reads SQL Server's built-in catalog. The first statement lists
 * the shipped sys and INFORMATION_SCHEMA views, tables and functions. The second lists their
 * columns with type, length, precision, scale and nullability.
 */
namespace EvraTor.Cache
{
    internal static class SystemCatalogSql
    {
        /// <summary>
        /// Scalar functions ('FN') are listed as objects but have no rows in the column query; both
        /// results are ordered by schema, then object.
        /// </summary>
        public const string ObjectsAndColumns = @"
        SELECT s.name AS schema_name, o.name AS object_name, o.type
        FROM sys.all_objects o
        JOIN sys.schemas s ON o.schema_id = s.schema_id
        WHERE o.is_ms_shipped = 1
          AND s.name IN ('sys', 'INFORMATION_SCHEMA')
          AND o.type IN ('V', 'U', 'IF', 'TF', 'FN')
        ORDER BY s.name, o.name;

        SELECT s.name AS schema_name, o.name AS table_name, c.name AS column_name,
               c.column_id, t.name AS type_name,
               c.max_length, c.precision, c.scale, c.is_nullable
        FROM sys.all_columns c
        JOIN sys.all_objects o ON c.object_id = o.object_id
        JOIN sys.schemas s ON o.schema_id = s.schema_id
        JOIN sys.types t ON c.user_type_id = t.user_type_id
        WHERE o.is_ms_shipped = 1
          AND s.name IN ('sys', 'INFORMATION_SCHEMA')
          AND o.type IN ('V', 'U', 'IF', 'TF')
        ORDER BY s.name, o.name, c.column_id;";
    }
}
