/*
 * Holds two case-insensitive word lists shared with the editor commands, plus a pass that recases
 * built-in function names in T-SQL text. The pass lexes the text with ScriptDom and checks that
 * the tokens spell out the text exactly. It then rebuilds the text token by token, changing only
 * the names that qualify, so whitespace, comments and layout come back unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace EvraTor.Formatting
{
    /// <summary>
    /// Token-level touches after a format, and the word lists the editor commands share. Working
    /// on tokens keeps the layout exactly as it was.
    /// </summary>
    public static class PostProcessor
    {
        /// <summary>T-SQL's reserved keywords: a name that is one of them needs its brackets.</summary>
        public static readonly HashSet<string> ReservedKeywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ADD", "ALL", "ALTER", "AND", "ANY", "AS", "ASC", "AUTHORIZATION", "BACKUP", "BEGIN",
            "BETWEEN", "BREAK", "BROWSE", "BULK", "BY", "CASCADE", "CASE", "CHECK", "CHECKPOINT",
            "CLOSE", "CLUSTERED", "COALESCE", "COLLATE", "COLUMN", "COMMIT", "COMPUTE", "CONSTRAINT",
            "CONTAINS", "CONTAINSTABLE", "CONTINUE", "CONVERT", "CREATE", "CROSS", "CURRENT",
            "CURRENT_DATE", "CURRENT_TIME", "CURRENT_TIMESTAMP", "CURRENT_USER", "CURSOR", "DATABASE",
            "DBCC", "DEALLOCATE", "DECLARE", "DEFAULT", "DELETE", "DENY", "DESC", "DISK", "DISTINCT",
            "DISTRIBUTED", "DOUBLE", "DROP", "DUMP", "ELSE", "END", "ERRLVL", "ESCAPE", "EXCEPT",
            "EXEC", "EXECUTE", "EXISTS", "EXIT", "EXTERNAL", "FETCH", "FILE", "FILLFACTOR", "FOR",
            "FOREIGN", "FREETEXT", "FREETEXTTABLE", "FROM", "FULL", "FUNCTION", "GOTO", "GRANT",
            "GROUP", "HAVING", "HOLDLOCK", "IDENTITY", "IDENTITY_INSERT", "IDENTITYCOL", "IF", "IN",
            "INDEX", "INNER", "INSERT", "INTERSECT", "INTO", "IS", "JOIN", "KEY", "KILL", "LEFT",
            "LIKE", "LINENO", "LOAD", "MERGE", "NATIONAL", "NOCHECK", "NONCLUSTERED", "NOT", "NULL",
            "NULLIF", "OF", "OFF", "OFFSETS", "ON", "OPEN", "OPENDATASOURCE", "OPENQUERY",
            "OPENROWSET", "OPENXML", "OPTION", "OR", "ORDER", "OUTER", "OVER", "PERCENT", "PIVOT",
            "PLAN", "PRECISION", "PRIMARY", "PRINT", "PROC", "PROCEDURE", "PUBLIC", "RAISERROR",
            "READ", "READTEXT", "RECONFIGURE", "REFERENCES", "REPLICATION", "RESTORE", "RESTRICT",
            "RETURN", "REVERT", "REVOKE", "RIGHT", "ROLLBACK", "ROWCOUNT", "ROWGUIDCOL", "RULE",
            "SAVE", "SCHEMA", "SECURITYAUDIT", "SELECT", "SEMANTICKEYPHRASETABLE",
            "SEMANTICSIMILARITYDETAILSTABLE", "SEMANTICSIMILARITYTABLE", "SESSION_USER", "SET",
            "SETUSER", "SHUTDOWN", "SOME", "STATISTICS", "SYSTEM_USER", "TABLE", "TABLESAMPLE",
            "TEXTSIZE", "THEN", "TO", "TOP", "TRAN", "TRANSACTION", "TRIGGER", "TRUNCATE",
            "TRY_CONVERT", "TSEQUAL", "UNION", "UNIQUE", "UNPIVOT", "UPDATE", "UPDATETEXT", "USE",
            "USER", "VALUES", "VARYING", "VIEW", "WAITFOR", "WHEN", "WHERE", "WHILE", "WITH",
            "WITHIN", "WRITETEXT"
        };

        /// <summary>The built-in functions whose case the FunctionCase rule sets.</summary>
        internal static readonly HashSet<string> BuiltInFunctions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ABS", "ACOS", "APP_NAME", "APPROX_COUNT_DISTINCT", "ASCII", "ASIN", "ATAN", "ATN2", "AVG",
            "CAST", "CEILING", "CHAR", "CHARINDEX", "CHECKSUM", "CHOOSE", "COALESCE", "COL_NAME",
            "COMPRESS", "CONCAT", "CONCAT_WS", "CONVERT", "COS", "COT", "COUNT", "COUNT_BIG",
            "CUME_DIST", "CURRENT_TIMESTAMP", "DATALENGTH", "DATEADD", "DATEDIFF", "DATEDIFF_BIG",
            "DATEFROMPARTS", "DATENAME", "DATEPART", "DATETIME2FROMPARTS", "DATETIMEFROMPARTS",
            "DATETRUNC", "DAY", "DB_ID", "DB_NAME", "DECOMPRESS", "DEGREES", "DENSE_RANK",
            "DIFFERENCE", "EOMONTH", "ERROR_LINE", "ERROR_MESSAGE", "ERROR_NUMBER",
            "ERROR_PROCEDURE", "ERROR_SEVERITY", "ERROR_STATE", "EXP", "FIRST_VALUE", "FLOOR",
            "FORMAT", "FORMATMESSAGE", "GETDATE", "GETUTCDATE", "GREATEST", "GROUPING", "GROUPING_ID",
            "HASHBYTES", "HOST_NAME", "IIF", "ISDATE", "ISJSON", "ISNULL", "ISNUMERIC", "JSON_ARRAY",
            "JSON_MODIFY", "JSON_OBJECT", "JSON_QUERY", "JSON_VALUE", "LAG", "LAST_VALUE", "LEAD",
            "LEAST", "LEFT", "LEN", "LOG", "LOG10", "LOWER", "LTRIM", "MAX", "MIN", "MONTH", "NCHAR",
            "NEWID", "NEWSEQUENTIALID", "NTILE", "NULLIF", "OBJECT_ID", "OBJECT_NAME",
            "OBJECT_SCHEMA_NAME", "PARSE", "PATINDEX", "PERCENT_RANK", "PI", "POWER", "QUOTENAME",
            "RADIANS", "RAND", "RANK", "REPLACE", "REPLICATE", "REVERSE", "RIGHT", "ROUND",
            "ROW_NUMBER", "RTRIM", "SCHEMA_ID", "SCHEMA_NAME", "SCOPE_IDENTITY", "SIGN", "SIN",
            "SOUNDEX", "SPACE", "SQRT", "SQUARE", "STDEV", "STDEVP", "STR", "STRING_AGG",
            "STRING_ESCAPE", "STRING_SPLIT", "STUFF", "SUBSTRING", "SUM", "SUSER_NAME", "SUSER_SNAME",
            "SWITCHOFFSET", "SYSDATETIME", "SYSDATETIMEOFFSET", "SYSUTCDATETIME", "TAN",
            "TIMEFROMPARTS", "TODATETIMEOFFSET", "TRANSLATE", "TRIM", "TRY_CAST", "TRY_CONVERT",
            "TRY_PARSE", "TYPE_ID", "TYPE_NAME", "UNICODE", "UPPER", "USER_NAME", "VAR", "VARP",
            "YEAR"
        };

        /// <summary>
        /// Recases built-in function names: a known name directly followed by "(" and not part of
        /// a dotted name, so dbo.Left(...) and a column called Left stay as written.
        /// </summary>
        public static string ApplyBuiltInFunctionCase(string text, FormatterOptions o)
        {
            // Empty text, missing options or the Unchanged setting return the input as is.
            if (string.IsNullOrEmpty(text) || o == null || o.BuiltInFunctionCase == CasingOption.Unchanged)
                return text;

            // Only the tokens are used and the lexing errors are discarded, so text that does not
            // parse is still recased as long as its tokens cover it.
            IList<TSqlParserToken> tokens;
            using (var reader = new StringReader(text))
                tokens = new TSql170Parser(true).GetTokenStream(reader, out _);
            // A token stream that does not add up to the text would lose text in the splice.
            if (tokens == null || string.Concat(Texts(tokens)) != text)
                return text;

            // The listed names are plain ASCII, so recasing keeps the text's length and this
            // capacity fits the result.
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < tokens.Count; i++)
            {
                // A token without text adds nothing.
                string piece = tokens[i].Text ?? "";
                // A name qualifies only when the very next token is an opening parenthesis and the
                // one before is not a dot. LEFT(x) is recased, but LEFT JOIN is not. LEFT (x) is
                // not either, because the next token is whitespace. dbo.left(x) is not, because
                // its previous token is a dot. A bracketed [left] keeps its brackets in its text
                // and never matches.
                if (BuiltInFunctions.Contains(piece)
                    && i + 1 < tokens.Count && tokens[i + 1].TokenType == TSqlTokenType.LeftParenthesis
                    && (i == 0 || tokens[i - 1].TokenType != TSqlTokenType.Dot))
                {
                    // Upper gives upper case; any other setting that reaches this line gives lower
                    // case.
                    piece = o.BuiltInFunctionCase == CasingOption.Upper ? piece.ToUpperInvariant() : piece.ToLowerInvariant();
                }
                sb.Append(piece);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Yields each token's text for the exact-match check against the input.
        /// </summary>
        private static IEnumerable<string> Texts(IList<TSqlParserToken> tokens)
        {
            foreach (var t in tokens) yield return t.Text;
        }
    }
}
