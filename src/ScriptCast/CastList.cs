/*
 * Reads and writes Cast Lists as JSON: a name, a description and a "servers" array whose entries
 * name a server and list databases on it. Parse throws CastListFormatException only when the text
 * is not JSON or is not an object with a servers array. Problems inside entries are recorded as
 * lines in Issues, and those entries are skipped or merged instead. Servers are keyed by
 * CastServerName.Normalize, so two spellings of one server merge. Database names dedupe
 * case-insensitively within a server. Serialize writes back only name, description, server and
 * databases, so ignored credential keys are gone after a round trip.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvraTor.ScriptCast
{
    internal sealed class CastListServer
    {
        public CastListServer(string server, List<string> databases)
        {
            Server = server;
            Databases = databases;
        }

        public string Server { get; }
        public List<string> Databases { get; }
    }

    /// <summary>
    /// A shareable target list: servers to run against and the databases
    /// selected on each. It carries only target shape, never credentials:
    /// connections come from the local Object Explorer by server name.
    /// </summary>
    internal sealed class CastList
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public List<CastListServer> Servers { get; } = new List<CastListServer>();

        /// <summary>Notes collected while parsing, for the import summary.</summary>
        public List<string> Issues { get; } = new List<string>();

        /// <summary>
        /// Sums the per-server lists, so a database name selected on two servers counts twice.
        /// </summary>
        public int DatabaseCount => Servers.Sum(s => s.Databases.Count);
    }

    internal sealed class CastListFormatException : Exception
    {
        public CastListFormatException(string message) : base(message) { }
    }

    internal static class CastListSerializer
    {
        // Key names that could carry live secrets into a shared file.
        private static readonly string[] CredentialKeys = new[]
        {
            "password", "pwd", "user", "userid", "user id", "uid", "login",
            "connectionstring", "accesstoken", "token"
        };

        /// <summary>
        /// fallbackName is used when the JSON has no string "name" or a blank one. A null json is
        /// treated as empty text.
        /// </summary>
        public static CastList Parse(string json, string fallbackName = "")
        {
            JToken root;
            try { root = JToken.Parse(json ?? ""); }
            catch (JsonReaderException ex)
            { throw new CastListFormatException("Not valid JSON: " + ex.Message); }

            var obj = root as JObject ?? throw new CastListFormatException("A Cast List must be a JSON object with a \"servers\" array.");
            var list = new CastList
            {
                Name = StringValue(obj, "name") ?? fallbackName ?? "",
                Description = StringValue(obj, "description") ?? ""
            };
            // A present but blank name such as "  " is not null, so the ?? chain above keeps it;
            // this line swaps in the fallback.
            if (string.IsNullOrWhiteSpace(list.Name)) list.Name = fallbackName ?? "";

            // Property matches key names ignoring case, so "Servers" is accepted too. A servers
            // value that is not an array throws just like a missing one.
            var servers = Property(obj, "servers")?.Value as JArray
                          ?? throw new CastListFormatException("A Cast List must have a \"servers\" array.");

            // Servers dedupe under CastServerName normalization but keep the
            // original display name; a repeated server merges into one entry.
            var byKey = new Dictionary<string, CastListServer>(StringComparer.Ordinal);

            for (int i = 0; i < servers.Count; i++)
            {
                var where = $"servers[{i}]";
                if (!(servers[i] is JObject entry))
                {
                    list.Issues.Add(where + ": not an object; skipped.");
                    continue;
                }

                // A non-string "server" value yields null here and is reported as having no name.
                var server = StringValue(entry, "server")?.Trim();
                if (string.IsNullOrEmpty(server))
                {
                    list.Issues.Add(where + ": no \"server\" name; skipped.");
                    continue;
                }
                where += " (" + server + ")";

                // Credential keys are only reported; their values are never read. The key is
                // trimmed and lowercased before matching, so " Password " is caught.
                foreach (var p in entry.Properties())
                    if (CredentialKeys.Contains(p.Name.Trim().ToLowerInvariant()))
                        list.Issues.Add($"{where}: \"{p.Name}\" ignored. Cast Lists never carry credentials; the server's Object Explorer connection is used.");

                // Example: "TCP:LocalHost,1433" and "." both normalize to "(local)". The second
                // entry merges into the first, which keeps the first spelling as its display name.
                var key = CastServerName.Normalize(server);
                if (!byKey.TryGetValue(key, out var cast))
                {
                    cast = new CastListServer(server, new List<string>());
                    byKey.Add(key, cast);
                    list.Servers.Add(cast);
                }
                else
                {
                    // A merged entry still has its databases read below, and they are added to the
                    // first entry's list.
                    list.Issues.Add($"{where}: server listed more than once; its databases were merged.");
                }

                var db = Property(entry, "databases");
                // A server with no databases key stays in the list with an empty selection; it is
                // not removed.
                if (db == null) { list.Issues.Add(where + ": no \"databases\" array; nothing selected on it."); continue; }
                if (!(db.Value is JArray dbs))
                {
                    list.Issues.Add(where + ": \"databases\" is not an array; skipped.");
                    continue;
                }
                for (int j = 0; j < dbs.Count; j++)
                {
                    // The string cast only runs after the Type check passes, so it never meets a
                    // number or an object.
                    if (dbs[j].Type != JTokenType.String || string.IsNullOrWhiteSpace((string)dbs[j]))
                    {
                        list.Issues.Add($"{where}: databases[{j}] is not a database name; skipped.");
                        continue;
                    }
                    var name = ((string)dbs[j]).Trim();
                    // The first spelling wins, and this also catches a database repeated across
                    // merged entries of the same server.
                    if (cast.Databases.Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase)))
                    {
                        list.Issues.Add($"{where}: database \"{name}\" listed more than once.");
                        continue;
                    }
                    cast.Databases.Add(name);
                }
            }

            return list;
        }

        /// <summary>
        /// Produces indented JSON with the keys Parse reads. Issues are not written.
        /// </summary>
        public static string Serialize(CastList list) => new JObject
        {
            ["name"] = list.Name ?? "",
            ["description"] = list.Description ?? "",
            ["servers"] = new JArray(list.Servers.Select(s => new JObject
            {
                ["server"] = s.Server,
                ["databases"] = new JArray(((IEnumerable<string>)s.Databases).Cast<object>().ToArray())
            }))
        }.ToString(Newtonsoft.Json.Formatting.Indented);

        /// <summary>
        /// Returns the first property whose name matches ignoring case, so among keys that differ
        /// only in case, the one earliest in the document wins.
        /// </summary>
        private static JProperty Property(JObject obj, string name)
            => obj.Properties().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        // Null means the key is absent or its value is not a string.
        private static string StringValue(JObject obj, string name)
        {
            // A JSON null, a number or a nested object all return null, so callers treat them like
            // an absent key.
            if (!(Property(obj, name)?.Value is JValue value) || value.Type != JTokenType.String)
                return null;
            return (string)value;
        }
    }
}
