using System;

namespace EvraTor.ScriptCast
{
    /// <summary>
    /// Normalizes a server name for comparison: case, protocol prefixes, the
    /// default port and the usual spellings of the local machine.
    /// </summary>
    internal static class CastServerName
    {
        public static string Normalize(string server)
        {
            var s = (server ?? "").Trim().ToLowerInvariant();
            foreach (var prefix in new[] { "tcp:", "np:", "lpc:" })
                if (s.StartsWith(prefix, StringComparison.Ordinal))
                    s = s.Substring(prefix.Length);

            // Only the default port is dropped, so "host,1434" stays as written.
            if (s.EndsWith(",1433", StringComparison.Ordinal))
                s = s.Substring(0, s.Length - 5);

            var host = s;
            var instance = "";
            int slash = s.IndexOf('\\');
            if (slash >= 0)
            {
                host = s.Substring(0, slash);
                instance = s.Substring(slash);
            }

            bool isLocal = host == "." || host == "(local)" || host == "localhost"
                           || host == "127.0.0.1" || host == "(localdb)";
            if (isLocal)
                host = host == "(localdb)" ? host : "(local)";

            return host + instance;
        }

        public static bool Same(string first, string second) => Normalize(first) == Normalize(second);
    }
}
