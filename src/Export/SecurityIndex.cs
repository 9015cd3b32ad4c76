using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace EvraTor.Export
{
    /// <summary>
    /// Permissions and role memberships, keyed by the name of the object they
    /// attach to. They are filled in one pass each and answered here.
    /// </summary>
    internal sealed class SecurityIndex
    {
        /// <summary>
        /// Ordinal keys are case-sensitive, so differently cased names are filed apart.
        /// </summary>
        private readonly Dictionary<string, List<PermissionRow>> permissions =
            new Dictionary<string, List<PermissionRow>>(StringComparer.Ordinal);

        private readonly Dictionary<string, List<string>> memberOf =
            new Dictionary<string, List<string>>(StringComparer.Ordinal);

        public bool IncludePermissions { get; set; } = true;
        public bool IncludeMemberships { get; set; } = true;

        public void AddPermission(PermissionRow row)
        {
            var key = ExportStatements.KeyFor(row);
            // Rows of unscripted classes are dropped here, matching Statement returning null.
            if (key == null)
                return;

            if (!permissions.TryGetValue(key, out List<PermissionRow> list))
                permissions[key] = list = new List<PermissionRow>();
            list.Add(row);
        }

        public void AddMembership(string role, string member)
        {
            if (string.IsNullOrEmpty(role) || string.IsNullOrEmpty(member))
                return;

            // Filed under the member, so the roles appear with the member's own script; duplicates
            // are removed on output.
            var key = ExportStatements.PrincipalKey(member);
            if (!memberOf.TryGetValue(key, out List<string> list))
                memberOf[key] = list = new List<string>();
            list.Add(role);
        }

        /// <param name="key">A key from <see cref="ExportStatements"/>, e.g.
        ///                   <c>ExportStatements.ObjectKey("dbo", "Foo")</c>.</param>
        /// <returns>Role membership then grants, batched to match the object
        ///          script this is appended to. Empty when nothing attaches.</returns>
        public string ScriptFor(string key)
        {
            if (key == null)
                return "";

            var sb = new StringBuilder();

            if (IncludeMemberships && memberOf.TryGetValue(key, out List<string> roles))
            {
                // key is "PRINCIPAL|<name>"; memberOf is only ever filled with
                // principal keys, so this is the member.
                string member = key.Substring(key.IndexOf('|') + 1);
                // Sorting before Distinct gives deterministic output with each role once.
                AppendBatch(sb, roles
                    .OrderBy(r => r, StringComparer.Ordinal)
                    .Distinct()
                    .Select(r => ExportStatements.AddMember(r, member)));
            }

            if (IncludePermissions && permissions.TryGetValue(key, out List<PermissionRow> rows))
            {
                // The full sort keeps output identical regardless of the order rows were added.
                AppendBatch(sb, rows
                    .OrderBy(r => r.Class)
                    .ThenBy(r => r.Column ?? "", StringComparer.Ordinal)
                    .ThenBy(r => r.Permission ?? "", StringComparer.Ordinal)
                    .ThenBy(r => r.State ?? "", StringComparer.Ordinal)
                    .ThenBy(r => r.Grantee ?? "", StringComparer.Ordinal)
                    .ThenBy(r => r.Name ?? "", StringComparer.Ordinal)
                    .Select(ExportStatements.Statement)
                    .Where(s => s != null));
            }

            return sb.ToString();
        }

        private static void AppendBatch(StringBuilder sb, IEnumerable<string> statements)
        {
            var list = statements.ToList();
            // No statements means no batch at all, so a key with nothing attached yields an empty
            // string rather than a bare GO.
            if (list.Count == 0)
                return;
            foreach (var s in list)
                sb.Append(s).Append("\r\n");
            // Each batch ends with GO so it stays separate from the object script that follows.
            sb.Append("GO\r\n\r\n");
        }
    }
}
