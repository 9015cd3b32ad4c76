using EvraTor.Export;

namespace EvraTor.Definition
{
    /// <summary>
    /// The script Open Definition opens: a USE for the object's database, so the script runs
    /// where the object lives, then the definition with the DDL verb the mode asks for.
    /// </summary>
    internal static class DefinitionScript
    {
        /// <summary>A null mode, or Create, leaves the definition as it is stored.</summary>
        public static string Build(string database, string script, DefinitionScriptMode? mode)
        {
            string body = script ?? "";
            if (mode == DefinitionScriptMode.CreateOrAlter)
                body = ExportStatements.ToCreateOrAlter(body);
            else if (mode == DefinitionScriptMode.Alter)
                body = ToAlter(body);

            return string.IsNullOrEmpty(database)
                ? body
                : "USE " + ExportStatements.Quote(database) + ";\r\nGO\r\n\r\n" + body;
        }

        /// <summary>
        /// CREATE becomes ALTER for the same modules ToCreateOrAlter rewrites: where it inserts
        /// " OR ALTER" after the CREATE token, that token is swapped instead.
        /// </summary>
        private static string ToAlter(string script)
        {
            string createOrAlter = ExportStatements.ToCreateOrAlter(script);
            if (createOrAlter == script)
                return script;
            // Compared from the end, the two part where CREATE's last letter meets " OR ALTER"'s.
            int at = script.Length;
            while (script[at - 1] == createOrAlter[at - 1 + createOrAlter.Length - script.Length]) at--;
            return script.Substring(0, at - "CREATE".Length) + "ALTER" + script.Substring(at);
        }
    }
}
