using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace EvraTor.Export
{
    /// <summary>
    /// Pure (no I/O) helpers for emitting export scripts.
    /// </summary>
    internal static class ExportStatements
    {
        // ---------------------------------------------------------------
        // Dependency keys.
        //
        // The schema table and the security index are joined by keys, so
        // both sides must derive their keys from these methods rather than
        // formatting strings independently.
        // ---------------------------------------------------------------
        public static string ObjectKey(string schema, string name)
        {
            // Both sides match keys by exact string, so any key filed or looked up elsewhere must
            // come from these helpers.
            return "OBJECT|" + schema + "|" + name;
        }

        public static string TypeKey(string schema, string name)
        {
            return "TYPE|" + schema + "|" + name;
        }

        public static string SchemaKey(string name)
        {
            return "SCHEMA|" + name;
        }

        public static string PrincipalKey(string name)
        {
            return "PRINCIPAL|" + name;
        }

        public static string AssemblyKey(string name)
        {
            return "ASSEMBLY|" + name;
        }

        /// <summary>
        /// The key a permission row is filed under, mirroring the class switch
        /// in <see cref="Statement"/>. Null for a class that has no key.
        /// </summary>
        public static string KeyFor(PermissionRow row)
        {
            switch (row.Class)
            {
                // Database-level permissions (class 0) have no target, so they are filed under the
                // grantee and scripted with that principal.
                case 0: return PrincipalKey(row.Grantee);
                case 1: return ObjectKey(row.Schema, row.Name);
                case 3: return SchemaKey(row.Name);
                // Unlike class 0, this is filed under the principal the permission is on, not the
                // grantee.
                case 4: return PrincipalKey(row.Name);
                case 5: return AssemblyKey(row.Name);
                case 6: return TypeKey(row.Schema, row.Name);
                default: return null;
            }
        }

        // ---------------------------------------------------------------
        // Permissions.
        //
        // A permission is on the database, a schema, an object, a principal,
        // a type or an assembly, so the ON clause of the statement is built
        // per class.
        // ---------------------------------------------------------------
        public static string Statement(PermissionRow row)
        {
            string on;
            switch (row.Class)
            {
                case 0: on = ""; break;
                case 1: on = " ON " + Quote(row.Schema) + "." + Quote(row.Name)
                            + (string.IsNullOrEmpty(row.Column) ? "" : " (" + Quote(row.Column) + ")"); break;
                case 3: on = " ON SCHEMA::" + Quote(row.Name); break;
                // An empty kind falls back to USER, e.g. ON USER::[app].
                case 4: on = " ON " + (string.IsNullOrEmpty(row.PrincipalKind) ? "USER" : row.PrincipalKind) + "::" + Quote(row.Name); break;
                case 5: on = " ON ASSEMBLY::" + Quote(row.Name); break;
                case 6: on = " ON TYPE::" + Quote(row.Schema) + "." + Quote(row.Name); break;
                default: return null;   // other classes are not scripted
            }

            // Without a permission or grantee there is no valid statement; callers drop the null.
            if (string.IsNullOrEmpty(row.Permission) || string.IsNullOrEmpty(row.Grantee))
                return null;

            // Any state other than D, R or W, including null, scripts as a plain GRANT.
            switch (row.State)
            {
                case "D": return "DENY " + row.Permission + on + " TO " + Quote(row.Grantee) + ";";
                case "R": return "REVOKE " + row.Permission + on + " FROM " + Quote(row.Grantee) + ";";
                case "W": return "GRANT " + row.Permission + on + " TO " + Quote(row.Grantee) + " WITH GRANT OPTION;";
                default:  return "GRANT " + row.Permission + on + " TO " + Quote(row.Grantee) + ";";
            }
        }

        public static string AddMember(string role, string member)
        {
            return "ALTER ROLE " + Quote(role) + " ADD MEMBER " + Quote(member) + ";";
        }

        public static string Quote(string name)
        {
            // Null becomes [] and each ] is doubled, e.g. a]b becomes [a]]b].
            return "[" + (name ?? "").Replace("]", "]]") + "]";
        }

        // ---------------------------------------------------------------
        // create to create-or-alter
        //
        // Exists so a script authored against one instance runs against a
        // copy of it without being edited, since CREATE VIEW fails on an
        // existing view.
        //
        // Tokenizing rather than matching text keeps a keyword inside a
        // comment or the statement from being mistaken for the syntax
        // element we want to change.
        // ---------------------------------------------------------------
        private static readonly HashSet<string> ModuleKeywords =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "VIEW", "PROC", "PROCEDURE", "FUNCTION", "TRIGGER" };

        public static string ToCreateOrAlter(string statement)
        {
            // Cheap text check so statements with no CREATE at all skip tokenizing.
            if (string.IsNullOrEmpty(statement) || statement.IndexOf("CREATE", StringComparison.OrdinalIgnoreCase) < 0)
                return statement;

            IList<TSqlParserToken> tokens;
            try
            {
                IList<ParseError> errors;
                // Parse errors are ignored; only the token stream is used, and a throw returns the
                // input unchanged.
                tokens = new TSql170Parser(true).GetTokenStream(new System.IO.StringReader(statement), out errors);
            }
            catch
            {
                return statement;
            }
            if (tokens == null)
                return statement;

            // `CREATE` then the module keyword, skipping whitespace and comments.
            var significant = tokens
                .Where(t => !IsTrivia(t.TokenType))
                .Take(2)
                .ToList();

            // Already CREATE OR ALTER gives OR as the second token, so rerunning leaves it
            // unchanged; CREATE TABLE and other non-module kinds also stay as they are.
            if (significant.Count < 2
                || significant[0].TokenType != TSqlTokenType.Create
                || !IsModuleKeyword(significant[1]))
                return statement;

            // Offset indexes into the original text, so spacing and casing are kept: "create view
            // v" becomes "create OR ALTER view v".
            int insertAt = significant[0].Offset + significant[0].Text.Length;
            return statement.Substring(0, insertAt) + " OR ALTER" + statement.Substring(insertAt);
        }

        private static bool IsTrivia(TSqlTokenType type)
        {
            return type == TSqlTokenType.WhiteSpace
                || type == TSqlTokenType.MultilineComment
                || type == TSqlTokenType.SingleLineComment;
        }

        private static bool IsModuleKeyword(TSqlParserToken token)
        {
            // The set's comparer makes this case-insensitive.
            return token.Text != null && ModuleKeywords.Contains(token.Text);
        }
    }

    internal sealed class PermissionRow
    {
        public int Class { get; set; }
        public string State { get; set; }
        public string Permission { get; set; }
        public string Schema { get; set; }
        public string Name { get; set; }
        public string Column { get; set; }
        public string PrincipalKind { get; set; }
        public string Grantee { get; set; }
    }
}
