/*
 * Holds one run's outcome as settable properties: a success flag, the resulting SQL or an error
 * message, and three integer counts.
 */
using EvraTor.IntelliSense;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace EvraTor.Qualify
{
    internal sealed class ColumnQualifierResult
    {
        public bool Success { get; set; }
        public string Sql { get; set; }
        public string ErrorMessage { get; set; }
        public int TablesAliased { get; set; }
        public int ColumnsQualified { get; set; }
        public int ColumnsLeft { get; set; }

        public ColumnQualifierResult()
        {
        }
    }
}
