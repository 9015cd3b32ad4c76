/*
 * Scripts each requested database through SMO into one file per object, grouped in a folder per
 * object type, and gathers every failure in a SchemaExportResult instead of stopping.
 * ExportToFolder walks the databases over one shared connection. For each one, ReadSecurity loads
 * the permissions and role memberships into a SecurityIndex, and ExportDatabase uses it.
 * ExportDatabase lists each type, skips system objects, scripts each object and appends the
 * security lines keyed to that object. A missing database, a type folder that cannot be listed, or
 * an object that fails to script is recorded and skipped; only cancellation ends the run early, by
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;

namespace EvraTor.Export
{
    /// <summary>What an export wrote, and what it could not.</summary>
    internal sealed class SchemaExportResult
    {
        /// <summary>
        /// Names of databases that were absent or threw while being exported; each one also gets a
        /// line in Warnings.
        /// </summary>
        public List<string> FailedDatabases { get; } = new List<string>();
        /// <summary>
        /// Every problem as readable text, in the order met: absent databases, failed databases,
        /// unlisted folders and unscripted objects.
        /// </summary>
        public List<string> Warnings { get; } = new List<string>();
        /// <summary>Type folders whose objects could not be listed, as (database, folder).</summary>
        public List<(string Database, string Folder)> UnreadFolders { get; } = new List<(string, string)>();
        /// <summary>Files that should have been written and were not.</summary>
        public List<string> UnwrittenFiles { get; } = new List<string>();
    }

    /// <summary>
    /// Scripts databases into a folder, one file per object under a folder per type, the layout
    /// the schema compare reads back. SMO does the scripting; each object's permissions and role
    /// memberships follow its own script.
    /// </summary>
    internal static class SchemaExportService
    {
        /// <summary>
        /// Two result sets, read in order by ReadSecurity, whose ordinals must match these SELECT
        /// lists. The first has one row per permission: class, state, permission name, then a
        /// schema and name picked by class (1 an object, with an optional column from minor_id; 3 a
        /// schema; 4 a database principal via target; 5 an assembly; 6 a type), the target
        /// principal's kind and the grantee. Outside class 4, target is NULL, so the kind falls to
        /// 'USER'. The second lists role and member name pairs.
        /// </summary>
        private const string PermissionsSql = @"
SELECT p.class, p.state, p.permission_name,
       CASE p.class WHEN 1 THEN OBJECT_SCHEMA_NAME(p.major_id) WHEN 6 THEN SCHEMA_NAME(t.schema_id) END,
       CASE p.class WHEN 1 THEN OBJECT_NAME(p.major_id) WHEN 3 THEN SCHEMA_NAME(p.major_id)
                    WHEN 4 THEN target.name WHEN 5 THEN a.name WHEN 6 THEN t.name END,
       CASE WHEN p.class = 1 AND p.minor_id > 0 THEN COL_NAME(p.major_id, p.minor_id) END,
       CASE target.type WHEN 'R' THEN 'ROLE' WHEN 'A' THEN 'APPLICATION ROLE' ELSE 'USER' END,
       grantee.name
FROM sys.database_permissions AS p
JOIN sys.database_principals AS grantee ON grantee.principal_id = p.grantee_principal_id
LEFT JOIN sys.database_principals AS target ON p.class = 4 AND target.principal_id = p.major_id
LEFT JOIN sys.assemblies AS a ON p.class = 5 AND a.assembly_id = p.major_id
LEFT JOIN sys.types AS t ON p.class = 6 AND t.user_type_id = p.major_id;
SELECT role.name, member.name
FROM sys.database_role_members AS m
JOIN sys.database_principals AS role ON role.principal_id = m.role_principal_id
JOIN sys.database_principals AS member ON member.principal_id = m.member_principal_id;";

        /// <param name="mssqlDumpLayout">Writes MSSQLDump's folder and file names instead of the type folders.</param>
        public static SchemaExportResult ExportToFolder(string connectionString, IEnumerable<string> databases, string folder,
            bool mssqlDumpLayout, Action<string> progress, CancellationToken cancellationToken)
        {
            var result = new SchemaExportResult();
            // Materialised once, so the count can choose the folder layout below and the sequence
            // is enumerated only once.
            var names = databases.ToList();
            // The export options always come from SchemaExportOptions.Default, not from the
            // caller.
            var options = SchemaExportOptions.Default;
            using (SqlConnection connection = SqlConnectionFactory.Create(connectionString))
            {
                // One SMO Server over the same connection serves every database in the loop.
                var server = new Server(new ServerConnection(connection));
                foreach (string name in names)
                {
                    // Checked before each database; the cancellation exception passes the catch
                    // filter below and leaves the method with no result returned.
                    cancellationToken.ThrowIfCancellationRequested();
                    // One database is written straight into the folder; several get a folder each.
                    string root = names.Count == 1 ? folder : Path.Combine(folder, ExportFileNaming.SanitizeFileName(name));
                    try
                    {
                        // A name that is not on the server comes back null, is reported as failed
                        // and never reaches ExportDatabase.
                        Database database = server.Databases[name];
                        if (database == null)
                        {
                            result.FailedDatabases.Add(name);
                            result.Warnings.Add(name + " was not found on the server.");
                            continue;
                        }
                        // Security is read before scripting, over a separate connection, so a
                        // failure in ReadSecurity also marks the whole database as failed.
                        SecurityIndex security = ReadSecurity(connectionString, name, options);
                        ExportDatabase(database, root, mssqlDumpLayout, options, security, result, progress, cancellationToken);
                    }
                    catch (Exception ex) when (!(ex is OperationCanceledException))
                    {
                        result.FailedDatabases.Add(name);
                        // The inner exception's message is preferred when there is one.
                        result.Warnings.Add(name + " couldn't be scripted: " + (ex.InnerException?.Message ?? ex.Message));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Writes every non-system object of each listed type under root, using either the plain
        /// type folder names or MssqlDumpLayout's folders and file names. A folder that cannot be
        /// listed or an object that cannot be written is added to result, and the loop moves on.
        /// </summary>
        private static void ExportDatabase(Database database, string root, bool mssqlDumpLayout, SchemaExportOptions options,
            SecurityIndex security, SchemaExportResult result, Action<string> progress, CancellationToken cancellationToken)
        {
            // Permissions stay off because security lines come from the SecurityIndex instead.
            // Without batch terminators, each batch comes back as its own string, and
            // MssqlDumpLayout.Script turns them into the file text.
            var scripting = new ScriptingOptions
            {
                DriAll = true, Indexes = true, FullTextIndexes = true, Triggers = true, ExtendedProperties = true,
                SchemaQualify = true, IncludeHeaders = false, Permissions = false, ScriptBatchTerminator = false
            };
            // Each entry gives: the folder name, which is also the key MssqlDumpLayout maps and
            // the warning label; the SMO type name used in file names and warnings; a deferred
            // lister; and the function that yields the key security.ScriptFor looks up. Database
            // triggers pass a null key.
            var types = new List<(string Folder, string SmoType, Func<IEnumerable<NamedSmoObject>> List, Func<NamedSmoObject, string> Key)>
            {
                ("Tables", "Table", () => database.Tables.Cast<NamedSmoObject>(), ObjectKey),
                ("Views", "View", () => database.Views.Cast<NamedSmoObject>(), ObjectKey),
                ("Stored Procedures", "StoredProcedure", () => database.StoredProcedures.Cast<NamedSmoObject>(), ObjectKey),
                ("Functions", "UserDefinedFunction", () => database.UserDefinedFunctions.Cast<NamedSmoObject>(), ObjectKey),
                (@"Types\User-defined Data Types", "UserDefinedDataType",
                    () => database.UserDefinedDataTypes.Cast<NamedSmoObject>().Concat(database.UserDefinedTableTypes.Cast<NamedSmoObject>()),
                    o => ExportStatements.TypeKey(SchemaOf(o), o.Name)),
                ("Sequences", "Sequence", () => database.Sequences.Cast<NamedSmoObject>(), ObjectKey),
                ("Synonyms", "Synonym", () => database.Synonyms.Cast<NamedSmoObject>(), ObjectKey),
                (@"Security\Schemas", "Schema", () => database.Schemas.Cast<NamedSmoObject>(), o => ExportStatements.SchemaKey(o.Name)),
                ("Database Triggers", "DatabaseDdlTrigger", () => database.Triggers.Cast<NamedSmoObject>(), o => null),
            };
            // Users, roles and assemblies are exported only when the same option that makes
            // ReadSecurity load role memberships is set.
            if (options.UsersRolesAssemblies)
            {
                types.Add((@"Security\Users", "User", () => database.Users.Cast<NamedSmoObject>(), o => ExportStatements.PrincipalKey(o.Name)));
                types.Add((@"Security\Roles", "DatabaseRole", () => database.Roles.Cast<NamedSmoObject>(), o => ExportStatements.PrincipalKey(o.Name)));
                types.Add(("Assemblies", "SqlAssembly", () => database.Assemblies.Cast<NamedSmoObject>(), o => ExportStatements.AssemblyKey(o.Name)));
            }

            foreach (var type in types)
            {
                // A null folder from MssqlDumpLayout means the type is not written in that layout.
                string typeFolder = mssqlDumpLayout ? MssqlDumpLayout.FolderFor(type.Folder) : type.Folder;
                if (typeFolder == null)
                    continue;
                progress?.Invoke("Scripting " + type.Folder.ToLowerInvariant() + "…");
                List<NamedSmoObject> objects;
                try
                {
                    // The lister runs here, and ToList forces the enumeration inside the try, so
                    // an SMO error while listing is caught below.
                    objects = type.List().Where(o => !IsSystem(o)).ToList();
                }
                catch (Exception ex)
                {
                    result.UnreadFolders.Add((database.Name, type.Folder));
                    result.Warnings.Add(type.Folder + " couldn't be listed: " + (ex.InnerException?.Message ?? ex.Message));
                    continue;
                }

                // Passed to MssqlDumpLayout.FileName for the objects of this one folder; it starts
                // empty for every type and compares ignoring case.
                var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (NamedSmoObject obj in objects)
                {
                    // Checked outside the per-object try, so cancellation is never recorded as an
                    // object failure.
                    cancellationToken.ThrowIfCancellationRequested();
                    string schema = SchemaOf(obj);
                    // In the default layout the name is schema.name, or the bare name for an
                    // object with no schema, sanitised and given .sql; table dbo.Orders becomes
                    // root\Tables\dbo.Orders.sql.
                    string file = Path.Combine(root, typeFolder, mssqlDumpLayout
                        ? MssqlDumpLayout.FileName(used, schema, obj.Name, type.SmoType)
                        : ExportFileNaming.SanitizeFileName(string.IsNullOrEmpty(schema) ? obj.Name : schema + "." + obj.Name) + ".sql");
                    try
                    {
                        // Script returns a collection of batch strings; when the CreateOrAlter
                        // option is set, the rewrite is applied to each batch.
                        var batches = ((IScriptable)obj).Script(scripting).Cast<string>()
                            .Select(b => options.CreateOrAlter ? ExportStatements.ToCreateOrAlter(b) : b);
                        // The object's own permissions and memberships follow its script in the
                        // same file.
                        string text = MssqlDumpLayout.Script(batches) + security.ScriptFor(type.Key(obj));
                        // Module names are qualified with the object's schema only in MSSQLDump
                        // layout, and only for the folders MssqlDumpLayout accepts.
                        if (mssqlDumpLayout && MssqlDumpLayout.QualifiesModules(type.Folder))
                            text = MssqlDumpLayout.QualifyModuleNames(text, schema);
                        // Folders are created as the first file lands in them, so a type with no
                        // objects leaves no folder.
                        Directory.CreateDirectory(Path.GetDirectoryName(file));
                        File.WriteAllText(file, text);
                    }
                    catch (Exception ex)
                    {
                        // The path is recorded whether scripting or writing failed.
                        result.UnwrittenFiles.Add(file);
                        result.Warnings.Add(type.SmoType + " " + obj.Name + " couldn't be scripted: " + (ex.InnerException?.Message ?? ex.Message));
                    }
                }
            }
        }

        /// <summary>
        /// Objects that are not schema-bound SMO objects give an empty string, which drops the
        /// schema prefix from their file names.
        /// </summary>
        private static string SchemaOf(NamedSmoObject obj) => (obj as ScriptSchemaObjectBase)?.Schema ?? "";

        private static string ObjectKey(NamedSmoObject obj) => ExportStatements.ObjectKey(SchemaOf(obj), obj.Name);

        /// <summary>
        /// A flag is read only when the object's type defines it, because not every type has both.
        /// A flag that is missing, unset or false leaves the object exported.
        /// </summary>
        private static bool IsSystem(NamedSmoObject obj)
        {
            foreach (string flag in new[] { "IsSystemObject", "IsFixedRole" })
                if (obj.Properties.Contains(flag) && obj.Properties[flag].Value is bool set && set)
                    return true;
            return false;
        }

        /// <summary>The database's permissions and role memberships, filed by what they attach to.</summary>
        private static SecurityIndex ReadSecurity(string connectionString, string database, SchemaExportOptions options)
        {
            // The options decide which parts ScriptFor emits: permissions, and memberships only
            // alongside users and roles.
            var security = new SecurityIndex { IncludePermissions = options.Permissions, IncludeMemberships = options.UsersRolesAssemblies };
            // With both parts off, no connection is opened and the index stays empty.
            if (!options.Permissions && !options.UsersRolesAssemblies)
                return security;
            // The catalog views queried are per database, so this opens a connection of its own
            // with that database as the initial catalog.
            using (var connection = SqlConnectionFactory.Create(new SqlConnectionStringBuilder(connectionString) { InitialCatalog = database }.ConnectionString))
            using (var command = new SqlCommand(PermissionsSql, connection))
            {
                connection.Open();
                using (var reader = command.ExecuteReader())
                {
                    // The CASE columns are NULL for classes they do not cover, such as the schema
                    // of a class 3 row; those come through as null.
                    string Text(int i) => reader.IsDBNull(i) ? null : reader.GetString(i);
                    // Class is read as a byte to match its tinyint column.
                    while (reader.Read())
                        security.AddPermission(new PermissionRow
                        {
                            Class = reader.GetByte(0), State = Text(1), Permission = Text(2), Schema = Text(3),
                            Name = Text(4), Column = Text(5), PrincipalKind = Text(6), Grantee = Text(7)
                        });
                    // Moves on to the second result set, the role memberships.
                    reader.NextResult();
                    while (reader.Read())
                        security.AddMembership(reader.GetString(0), reader.GetString(1));
                }
            }
            return security;
        }
    }
}
