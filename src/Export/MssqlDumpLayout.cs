/*
 * Maps object type folders and names onto a dump folder layout and builds the script text written
 * into it. FolderFor and QualifiesModules classify a type folder, FileName derives a unique file
 * name against a caller-owned set, and CompareNames orders objects by schema and then by name.
 * Script joins batches with GO separators. QualifyModuleNames parses T-SQL and inserts a bracketed
 * schema before one-part names in CREATE headers. FileName results stay unique only among calls
 * that pass the same set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace EvraTor.Export
{
    internal static class MssqlDumpLayout
    {
        /// <summary>
        /// Lists the same nine folder names that FolderFor can return.
        /// </summary>
        public static readonly string[] TypeFolders = { "table", "view", "sp", "udf", "type", "seq", "synonym", "schema", "trigger" };

        /// <summary>
        /// MSSQLDump folder for a EvraTor type folder; null when the type has no counterpart
        /// (assemblies, security principals).
        /// </summary>
        public static string FolderFor(string evraTorFolder)
        {
            switch (evraTorFolder)
            {
                case "Tables": return "table";
                case "Views": return "view";
                case "Stored Procedures": return "sp";
                case "Functions": return "udf";
                case @"Types\User-defined Data Types": return "type";
                case "Sequences": return "seq";
                case "Synonyms": return "synonym";
                case @"Security\Schemas": return "schema";
                case "Database Triggers": return "trigger";
                case "Assemblies":
                case @"Security\Users":
                case @"Security\Roles":
                    return null;
                default:
                    // Unknown folders throw, while the three known types without a counterpart
                    // return null, so callers must handle null separately.
                    throw new ArgumentOutOfRangeException(nameof(evraTorFolder), evraTorFolder, "No MSSQLDump folder for this type.");
            }
        }

        /// <summary>Types whose module names get schema-qualified: tables, views, stored procedures and functions.</summary>
        public static bool QualifiesModules(string evraTorFolder)
        {
            return evraTorFolder == "Tables" || evraTorFolder == "Views"
                || evraTorFolder == "Stored Procedures" || evraTorFolder == "Functions";
        }

        /// <summary>
        /// Collision-safe file name: {schema.}{name}.{TypeName}.sql with TypeName as the SMO type name
        /// ("StoredProcedure", "UserDefinedFunction", "Column", ...); repeats get a ~2 suffix.
        /// </summary>
        public static string FileName(HashSet<string> used, string schema, string objectName, string smoTypeName)
        {
            // A null or empty schema leaves just the object name; with schema "dbo", name "Orders"
            // and type "Table" the base becomes the sanitized "dbo.Orders" plus ".Table".
            var part = (string.IsNullOrEmpty(schema) ? (objectName ?? "") : schema + "." + objectName);
            string fileName = ExportFileNaming.SanitizeFileName(part) + "." + smoTypeName;
            var candidate = fileName;
            int n = 2;
            // HashSet.Add returns false for a name already taken, judged by the set's own
            // comparer. The second "dbo.Orders.Table" becomes "dbo.Orders.Table~2.sql", the third
            // gets "~3", with the suffix before ".sql".
            while (!used.Add(candidate))
            {
                candidate = string.Format("{0}~{1}", fileName, n);
                n++;
            }
            return candidate + ".sql";
        }

        /// <summary>Culture-aware schema.name comparison.</summary>
        public static int CompareNames(string schemaA, string nameA, string schemaB, string nameB)
        {
            var culture = CultureInfo.CurrentCulture.CompareInfo;
            // Null schema or name compares as an empty string, and the current culture decides
            // order, so sorting can differ between cultures.
            int schemaCmp = culture.Compare(schemaA ?? "", schemaB ?? "");
            if (schemaCmp != 0)
            {
                return schemaCmp;
            }
            return culture.Compare(nameA ?? "", nameB ?? "");
        }

        /// <summary>
        /// Assembles a .sql file from batches, separated by bare GO lines; batches that already
        /// end with GO get none.
        /// </summary>
        public static string Script(IEnumerable<string> batches)
        {
            var lines = new List<string>();
            foreach (var batch in batches)
            {
                if (string.IsNullOrWhiteSpace(batch)) { continue; }
                // Trailing whitespace is trimmed so any added GO follows directly on the next
                // line.
                lines.Add(batch.TrimEnd());
                // Multiline lets ^ match at any line start, while \z still means the very end, so
                // only a batch whose last non-blank line is GO skips the added separator. Checking
                // the untrimmed batch is fine because \s* absorbs trailing whitespace.
                if (!Regex.IsMatch(batch, @"^\s*GO\s*\z", RegexOptions.IgnoreCase | RegexOptions.Multiline))
                {
                    lines.Add("GO");
                }
            }
            // Lines are joined with CRLF and end with one; input with no non-blank batches yields
            // an empty string.
            return lines.Count > 0 ? string.Join("\r\n", lines) + "\r\n" : "";
        }

        /// <summary>
        /// Inserts "[schema]." before each bare object name in the CREATE header of a collected
        /// procedure, view, function or object trigger definition, so pulled and compiled definitions
        /// compare from the first line. Other statements are left as they are; unparseable text
        /// comes back unchanged.
        /// </summary>
        public static string QualifyModuleNames(string sql, string schema)
        {
            if (string.IsNullOrWhiteSpace(schema) || string.IsNullOrEmpty(sql))
            {
                return sql;
            }
            TSqlFragment fragment;
            IList<ParseError> errors;
            using (var reader = new StringReader(sql))
            {
                // The argument enables quoted identifiers; any parse error makes the method return
                // the input untouched.
                fragment = new TSql160Parser(true).Parse(reader, out errors);
            }
            if (errors.Count > 0 || !(fragment is TSqlScript script))
            {
                return sql;
            }
            var offsets = new List<int>();
            foreach (var statement in script.Batches.SelectMany(batch => batch.Statements))
            {
                SchemaObjectName name;
                switch (statement)
                {
                    case CreateProcedureStatement create:
                        name = create.ProcedureReference?.Name;
                        break;
                    case CreateOrAlterProcedureStatement orAlter:
                        name = orAlter.ProcedureReference?.Name;
                        break;
                    case CreateViewStatement create:
                        name = create.SchemaObjectName;
                        break;
                    case CreateOrAlterViewStatement orAlter:
                        name = orAlter.SchemaObjectName;
                        break;
                    case CreateFunctionStatement create:
                        name = create.Name;
                        break;
                    case CreateOrAlterFunctionStatement orAlter:
                        name = orAlter.Name;
                        break;
                    // Only triggers on a table or view are qualified; triggers with no target
                    // object fall to the default case and are left alone.
                    case CreateTriggerStatement create when create.TriggerObject?.Name != null:
                        name = create.Name;
                        break;
                    case CreateOrAlterTriggerStatement orAlter when orAlter.TriggerObject?.Name != null:
                        name = orAlter.Name;
                        break;
                    default:
                        name = null;
                        break;
                }
                // Names with more than one part already carry a schema or more and are skipped.
                if (name != null && name.Identifiers.Count == 1)
                {
                    // StartOffset is a character position in the original sql, so it can be used
                    // directly with the builder.
                    offsets.Add(name.Identifiers[0].StartOffset);
                }
            }
            // A "]" in the schema is doubled, so "a]b" yields the prefix "[a]]b].".
            var prefix = "[" + schema.Replace("]", "]]") + "].";
            var builder = new System.Text.StringBuilder(sql);
            // Inserting from the highest offset down keeps the lower offsets valid, because each
            // insert only shifts text after it.
            foreach (var offset in offsets.OrderByDescending(o => o))
            {
                builder.Insert(offset, prefix);
            }
            return builder.ToString();
        }
    }
}
