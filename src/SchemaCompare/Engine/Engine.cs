/*
 * Holds the comparison model and the matcher that pairs objects from two schema sets. Objects are
 * paired by their dictionary keys, which SchemaObject.MakeKey builds as upper-cased
 * type|schema|name strings. SchemaComparer.Compare takes the union of both key sets and pairs the
 * objects under each key. It then normalizes each side's text and classifies each pair as
 * left-only, right-only, same or different. The resulting CompareItem list is ordered by type,
 * then by schema and name ignoring case.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace EvraTor.SchemaCompare.Engine
{
    public sealed class CompareItem
    {
        public SchemaObjectType Type { get; set; }
        public string Schema { get; set; }
        public string Name { get; set; }
        public CompareStatus Status { get; set; }
        public SchemaObject Left { get; set; }
        public SchemaObject Right { get; set; }
        public string LeftText { get; set; }
        public string RightText { get; set; }

        /// <summary>
        /// Omits the dot when there is no schema, so an item whose Schema is null or empty shows
        /// just its name.
        /// </summary>
        public string DisplayName
        {
            get { return string.IsNullOrEmpty(Schema) ? Name : Schema + "." + Name; }
        }
    }

    public static class SchemaComparer
    {
        // Items are built by the worker pool into an array indexed by union
        // position; the excluded slots stay null and are dropped before the
        // result is sorted on the calling thread.
        public static List<CompareItem> Compare(SchemaSet left, SchemaSet right,
            CompareOptions options, CancellationToken ct = default(CancellationToken))
        {
            // Union keeps each key once, using default ordinal string equality; a key such as
            // "User|DBO|APP" present in both sets yields one slot and so one item.
            var keys = left.Objects.Keys.Union(right.Objects.Keys).ToList();
            var items = new CompareItem[keys.Count];
            // Each iteration writes only its own array slot, so the workers need no locking; if ct
            // is cancelled, Parallel.For throws OperationCanceledException instead of returning a
            // partial list.
            Parallel.For(0, keys.Count, new ParallelOptions { CancellationToken = ct }, i =>
            {
                SchemaObject l;
                left.Objects.TryGetValue(keys[i], out l);
                SchemaObject r;
                right.Objects.TryGetValue(keys[i], out r);
                // An exclusion on either side drops the whole pair, so an excluded object is never
                // reported as left-only or right-only against its counterpart.
                if ((l != null && options.Excludes(l)) || (r != null && options.Excludes(r)))
                    return;

                // The key came from at least one dictionary, so meta is never null; type, schema
                // and name come from the left object when both exist.
                var meta = l ?? r;
                var item = new CompareItem { Type = meta.Type, Schema = meta.Schema, Name = meta.Name, Left = l, Right = r };
                item.LeftText = l == null ? "" : Normalizer.Normalize(l, options);
                // A missing side compares as the empty string; only the right text goes through
                // MapRightNames, after normalization, so mapped right-side names can line up with
                // the left text.
                item.RightText = r == null ? "" : options.MapRightNames(Normalizer.Normalize(r, options));

                // Presence is checked before text, so a missing side decides the status on its
                // own; only pairs with both sides reach LineDiff.AreEqual with the case and
                // whitespace options.
                if (l == null) item.Status = CompareStatus.RightOnly;
                else if (r == null) item.Status = CompareStatus.LeftOnly;
                else item.Status = LineDiff.AreEqual(item.LeftText, item.RightText, options.IgnoreCase, options.IgnoreWhitespace)
                    ? CompareStatus.Same : CompareStatus.Different;

                items[i] = item;
            });

            // Slots left null by exclusion are dropped; ordering is by the enum order of Type,
            // then schema and name ignoring case.
            return items.Where(i => i != null)
                .OrderBy(i => i.Type)
                .ThenBy(i => i.Schema, StringComparer.OrdinalIgnoreCase)
                .ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }

    public sealed class SourceStatement
    {
        public SourceStatement(string file, string relativePath, string text, bool isSessionSetting)
        {
            File = file;
            RelativePath = relativePath;
            Text = text;
            IsSessionSetting = isSessionSetting;
        }

        public string File { get; }
        public string RelativePath { get; }
        public string Text { get; }
        public bool IsSessionSetting { get; }
        /// <summary>
        /// Starts as true for every new statement and can be cleared after construction.
        /// </summary>
        public bool Parsed { get; set; } = true;
    }

    public sealed class SchemaObject
    {
        public SchemaObject(SchemaObjectType type, string schema, string name)
        {
            Type = type;
            // Null schema and name become empty strings, so DisplayName, Key and ToString never
            // see null.
            Schema = schema ?? "";
            Name = name ?? "";
        }

        public SchemaObjectType Type { get; }
        public string Schema { get; }
        public string Name { get; }
        public List<SourceStatement> Statements { get; } = new List<SourceStatement>();
        public string Parent { get; set; }

        public string DisplayName
        {
            get { return Schema.Length == 0 ? Name : Schema + "." + Name; }
        }

        public string Key
        {
            get { return MakeKey(Type, Schema, Name); }
        }

        /// <summary>
        /// True only for User, Role, Schema and LoginMapping; every other type returns false.
        /// </summary>
        public bool IsSecurity
        {
            get
            {
                switch (Type)
                {
                    case SchemaObjectType.User:
                    case SchemaObjectType.Role:
                    case SchemaObjectType.Schema:
                    case SchemaObjectType.LoginMapping:
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Joins the enum name with upper-cased schema and name using '|', treating null as empty;
        /// for example (User, "dbo", "App") gives "User|DBO|APP", so names differing only in case
        /// produce the same key.
        /// </summary>
        public static string MakeKey(SchemaObjectType type, string schema, string name)
        {
            return type + "|" + (schema ?? "").ToUpperInvariant() + "|" + (name ?? "").ToUpperInvariant();
        }

        public IEnumerable<string> Files
        {
            // Each file appears once, in order of its first statement, with paths compared
            // ignoring case.
            get { return Statements.Select(s => s.File).Distinct(StringComparer.OrdinalIgnoreCase); }
        }

        public override string ToString()
        {
            return Type + " " + DisplayName;
        }
    }

    public sealed class SchemaSet
    {
        public SchemaSet(string rootPath, SourceKind kind)
        {
            RootPath = rootPath;
            Kind = kind;
        }

        public string RootPath { get; }
        public SourceKind Kind { get; set; }
        /// <summary>
        /// The comparer is ordinal, so lookups ignore case only when keys are upper-cased the way
        /// MakeKey builds them.
        /// </summary>
        public Dictionary<string, SchemaObject> Objects { get; } = new Dictionary<string, SchemaObject>(StringComparer.Ordinal);
        public List<string> Warnings { get; } = new List<string>();
        public int FileCount { get; set; }
    }
}
