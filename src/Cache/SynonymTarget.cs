using System;
using System.Collections.Generic;
using System.Text;

namespace EvraTor.Cache
{
    /// <summary>
    /// The object a synonym points at, split into its dotted parts.
    /// </summary>
    internal sealed class SynonymTarget
    {
        public SynonymTarget(string server, string database, string schema, string name)
        {
            Server = server;
            Database = database;
            Schema = schema;
            Name = name;
        }

        /// <summary>Server, the first of four parts; null when not given.</summary>
        public string Server { get; }

        /// <summary>Database; null for one- and two-part names.</summary>
        public string Database { get; }

        /// <summary>Schema; null for one-part names.</summary>
        public string Schema { get; }

        /// <summary>Object name, the last part; never empty.</summary>
        public string Name { get; }

        /// <summary>
        /// Parses a base object name into its dotted parts. Handles [bracketed] and
        /// "quoted" parts, which may hold dots, and a doubled closing character
        /// inside them. Missing or empty leading parts come back as null. Returns
        /// null for an empty name, more than four parts or an empty object name.
        /// </summary>
        public static SynonymTarget Parse(string baseObjectName)
        {
            if (string.IsNullOrWhiteSpace(baseObjectName)) return null;
            var parts = new List<string>();
            // Counts from the end, so with "dbo.T" Part(0) is "T" and Part(1) is "dbo"; an empty
            // part such as the middle of "db..T" comes back as null.
            string Part(int fromEnd) =>
                parts.Count > fromEnd && parts[parts.Count - 1 - fromEnd].Length > 0
                    ? parts[parts.Count - 1 - fromEnd]
                    : null;

            var current = new StringBuilder();
            string text = baseObjectName.Trim();
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (ch == '[' || ch == '"')
                {
                    char close = ch == '[' ? ']' : '"';
                    // Skips the opening character; the loop breaks on the closing one, and the
                    // outer i++ then steps past it.
                    i++;
                    for (; i < text.Length; i++)
                    {
                        if (text[i] == close)
                        {
                            // "[a]]b]" yields a]b; a single closing character ends the quoted
                            // part.
                            if (i + 1 < text.Length && text[i + 1] == close)
                            {
                                // A doubled closing character stands for itself.
                                current.Append(close); i++;
                            }
                            else break;
                        }
                        else current.Append(text[i]);
                    }
                }
                else if (ch == '.')
                {
                    // Only a dot outside brackets or quotes splits, so "[a.b].c" gives the parts
                    // "a.b" and "c".
                    parts.Add(current.ToString());
                    current.Clear();
                }
                else current.Append(ch);
            }
            parts.Add(current.ToString());
            // A trailing dot or empty input after trimming leaves an empty last part, which has no
            // object name and is rejected.
            if (parts.Count > 4 || parts[parts.Count - 1].Length == 0) return null;
            return new SynonymTarget(Part(3), Part(2), Part(1), Part(0));
        }
    }
}
