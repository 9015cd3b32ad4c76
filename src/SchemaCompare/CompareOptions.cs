using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using EvraTor.SchemaCompare.Engine;

namespace EvraTor.SchemaCompare
{
    /// <summary>
    /// What a compare ignores, and what it leaves out. Saved with the window's settings, so every
    /// member is a plain settable property. It sits above the Engine and UI namespaces so their
    /// bare CompareOptions means this one rather than System.Globalization's.
    /// </summary>
    public sealed class CompareOptions
    {
        public bool IgnoreComments { get; set; } = true;
        public bool IgnoreWhitespace { get; set; } = true;
        public bool IgnoreCase { get; set; }
        /// <summary>[name] and name compare equal where the brackets are not needed.</summary>
        public bool IgnoreBrackets { get; set; } = true;
        public bool IgnoreSemicolons { get; set; } = true;
        /// <summary>The SET statements scripted before an object.</summary>
        public bool IgnoreSessionSettings { get; set; } = true;
        /// <summary>CREATE, CREATE OR ALTER and ALTER of a module compare equal.</summary>
        public bool IgnoreCreateOrAlter { get; set; } = true;
        /// <summary>Index options set to their default values.</summary>
        public bool IgnoreDefaultIndexOptions { get; set; } = true;
        public bool IgnoreAllIndexOptions { get; set; }
        /// <summary>ON [PRIMARY].</summary>
        public bool IgnoreDefaultFilegroup { get; set; } = true;
        public bool IgnoreAllFilegroups { get; set; }
        public bool IgnoreCollation { get; set; }
        /// <summary>Constraint names SQL Server made up, such as PK__Orders__3214EC07....</summary>
        public bool IgnoreSystemNames { get; set; } = true;
        /// <summary>Constraints added or set WITH NOCHECK.</summary>
        public bool IgnoreConstraintTrust { get; set; }
        /// <summary>DEFAULT ((0)) and DEFAULT 0 compare equal.</summary>
        public bool IgnoreRedundantParentheses { get; set; } = true;
        public bool IgnoreColumnOrder { get; set; }
        public bool IgnoreIndexes { get; set; }
        /// <summary>A schema's AUTHORIZATION dbo.</summary>
        public bool IgnoreSchemaOwnerDbo { get; set; } = true;
        public bool IgnoreExtendedProperties { get; set; }
        /// <summary>Users, roles, schemas and login mappings are left out of the compare.</summary>
        public bool IgnoreSecurity { get; set; }

        /// <summary>Type:Name lines, e.g. Table:dbo.Orders, one per line.</summary>
        public string ExcludeObjects { get; set; } = "";

        /// <summary>Schema names, one per line.</summary>
        public string ExcludeSchemas { get; set; } = "";

        /// <summary>
        /// "left = right" lines: names that differ between the two sides on purpose (a database
        /// name, a SQLCMD variable), compared and scripted as one.
        /// </summary>
        public string EquivalentNames { get; set; } = "";

        public bool Excludes(SchemaObject obj)
        {
            if (obj == null)
                return false;
            if (IgnoreSecurity && obj.IsSecurity)
                return true;
            var schemas = Lines(ExcludeSchemas);
            if (schemas.Contains(obj.Schema) || (obj.Type == SchemaObjectType.Schema && schemas.Contains(obj.Name)))
                return true;
            return Lines(ExcludeObjects).Contains(obj.Type + ":" + obj.DisplayName);
        }

        /// <summary>The left side's names written as the right side has them.</summary>
        public string MapLeftNames(string text) => Map(text, leftToRight: true);

        /// <summary>The right side's names written as the left side has them.</summary>
        public string MapRightNames(string text) => Map(text, leftToRight: false);

        public CompareOptions Clone() => (CompareOptions)MemberwiseClone();

        private string Map(string text, bool leftToRight)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrWhiteSpace(EquivalentNames))
                return text;
            foreach (var line in Lines(EquivalentNames))
            {
                int equals = line.IndexOf('=');
                if (equals <= 0)
                    continue;
                string left = line.Substring(0, equals).Trim(), right = line.Substring(equals + 1).Trim();
                string from = leftToRight ? left : right, to = leftToRight ? right : left;
                if (from.Length > 0)
                    text = Regex.Replace(text, @"(?<![\w@#$])" + Regex.Escape(from) + @"(?![\w@#$])", to.Replace("$", "$$"), RegexOptions.IgnoreCase);
            }
            return text;
        }

        private static HashSet<string> Lines(string text) =>
            new HashSet<string>((text ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0), StringComparer.OrdinalIgnoreCase);
    }
}
