using System.Collections.Generic;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using EvraTor;

namespace EvraTor.Qualify
{
    /// <summary>
    /// The outcome of expanding the statement under the caret.
    /// </summary>
    internal sealed class StarExpansionResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }           // only on failure
        public bool DidNotParse { get; set; }              // the statement could not be parsed at all

        // New text and the spans it replaces.
        public string Sql { get; set; }
        /// <summary>
        /// This is a list rather than one span, since an expansion may change the text in more than
        /// one place.
        /// </summary>
        public IReadOnlyList<(int Start, int Length, string NewText)> Edits { get; set; }
        public int ExpansionEnd { get; set; }              // where the caret belongs within Sql

        // Report.
        public int ColumnsExpanded { get; set; }
        public int TablesAliased { get; set; }
        public bool Cancelled { get; set; }

        public StarExpansionResult() { }
    }
}
