using System.Text.RegularExpressions;
using EvraTor.Export;
using EvraTor.Formatting;

namespace EvraTor.IntelliSense
{
    /// <summary>Brackets a name only where T-SQL needs it, so generated text stays readable.</summary>
    internal static class SqlIdentifierQuoting
    {
        private static readonly Regex Regular = new Regex(@"^[\p{L}_][\p{L}\p{Nd}_@#$]*$", RegexOptions.Compiled);

        /// <summary>The formatter's reserved-word list: one list for every command.</summary>
        public static bool IsReservedKeyword(string word) => word != null && PostProcessor.ReservedKeywords.Contains(word);

        /// <summary>A regular, unreserved name as it is; anything else in brackets, with ] doubled.</summary>
        public static string QuoteIfNeeded(string name)
        {
            if (string.IsNullOrEmpty(name) || (Regular.IsMatch(name) && !IsReservedKeyword(name)))
                return name;
            return ExportStatements.Quote(name);
        }

        /// <summary>As QuoteIfNeeded, but @variables and #temp tables are written as they are.</summary>
        public static string QuoteObjectIfNeeded(string name) =>
            !string.IsNullOrEmpty(name) && (name[0] == '@' || name[0] == '#') ? name : QuoteIfNeeded(name);
    }
}
