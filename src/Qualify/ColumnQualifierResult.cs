/*
 * Carries a qualifying pass's outcome as settable properties, and names a table by up to four
 * dotted parts, from server down to table name.
 */
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace EvraTor.Qualify
{
    /// <summary>
    /// The outcome of qualifying the columns of a command.
    /// </summary>
    internal sealed class ColumnQualifierResult
    {
        public bool Success { get; set; }
        public string Sql { get; set; }             // the whole command
        public string ErrorMessage { get; set; }
        public int TablesAliased { get; set; }
        public int ColumnsQualified { get; set; }
        public int ColumnsLeft { get; set; }
        public ColumnQualifierResult() { }
    }

    /// <summary>A table name of up to four parts.</summary>
    internal sealed class QualifierTableName
    {
        /// <summary>
        /// Parts go outermost first, and any of them may be null.
        /// </summary>
        public QualifierTableName(string server, string database, string schema, string name)
        {
            Server = server;
            Database = database;
            Schema = schema;
            Name = name;
        }

        public string Server { get; }
        public string Database { get; }
        public string Schema { get; }
        public string Name { get; }

        /// <summary>
        /// Null parts are dropped rather than printed as empty, so a name with only Schema "sales"
        /// and Name "Orders" prints as "sales.Orders".
        /// </summary>
        public override string ToString() => string.Join(".", new[] { Server, Database, Schema, Name }.Where(p => p != null));
    }
}
