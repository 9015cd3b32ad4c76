/*
 * Holds a star expansion's outcome: success or an error message, a flag for input that did not
 * parse, the resulting SQL, text edits and counts.
 */
using System.Collections.Generic;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using EvraTor.Cache;
using EvraTor.IntelliSense;

namespace EvraTor.Qualify
{
    internal sealed class StarExpansionResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public bool DidNotParse { get; set; }
        public string Sql { get; set; }
        /// <summary>
        /// Each edit replaces Length characters from offset Start with NewText.
        /// </summary>
        public IReadOnlyList<(int Start, int Length, string NewText)> Edits { get; set; }
        public int ExpansionEnd { get; set; }
        public int ColumnsExpanded { get; set; }
        public int TablesAliased { get; set; }

        public StarExpansionResult()
        {
        }
    }
}
