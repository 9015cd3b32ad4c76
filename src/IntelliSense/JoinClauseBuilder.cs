using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace EvraTor.IntelliSense
{
    internal static class JoinClauseBuilder
    {
        /// <summary>
        /// A short alias from the name's word initials ("OrderDetails" and "order_details" give
        /// "od"), numbered when that is taken or a reserved word, so it never needs quoting.
        /// </summary>
        public static string MakeAlias(string exposedName, HashSet<string> taken)
        {
            var name = (exposedName ?? "").TrimStart('@', '#');
            var initials = new StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                bool wordStart = i == 0 || name[i - 1] == '_' || name[i - 1] == ' '
                                 || (char.IsUpper(c) && char.IsLower(name[i - 1]));
                if (char.IsLetter(c) && wordStart)
                    initials.Append(char.ToLowerInvariant(c));
            }
            string stem = initials.Length > 0 ? initials.ToString() : "t";

            bool Free(string alias) => !SqlIdentifierQuoting.IsReservedKeyword(alias)
                                       && (taken == null || !taken.Any(t => string.Equals(t, alias, System.StringComparison.OrdinalIgnoreCase)));
            if (Free(stem))
                return stem;
            for (int n = 1; ; n++)
                if (Free(stem + n))
                    return stem + n;
        }
    }
}
