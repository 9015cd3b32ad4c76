using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace EvraTor.SchemaCompare.Engine
{
    /// <summary>
    /// Parses the .sql files in a source folder with the T-SQL DOM and lifts out every object it
    /// can name (tables, views, procedures, indexes, triggers, ...) together with the statements
    /// that make it up, including maintenance statements such as ALTER INDEX and the SET
    /// statements that lead into an object.
    /// 
    /// Each statement is classified on its own. SET statements accumulate until the next
    /// statement and become part of it. Statements that change an existing object (a CREATE
    /// INDEX, an ALTER TABLE, an extended property) are handled as children whose statements are
    /// added to their owning object.
    /// 
    /// A batch the parser rejects (custom extensions, sqlcmd directives, legacy syntax) is lifted
    /// by header text instead: the object gets the raw batch and is flagged unparsed.
    /// </summary>
    public static class ObjectExtractor
    {
        private sealed class Extracted
        {
            public SchemaObjectType Type;
            public string Schema;
            public string Name;
            public string Parent;
            /// <summary>statements that *create* this object</summary>
            public readonly List<SourceStatement> Statements = new List<SourceStatement>();
            /// <summary>object kinds the owner may be, in lookup order; set only for a child</summary>
            public SchemaObjectType[] OwnerCandidates;
            public bool IsChild { get { return OwnerCandidates != null; } }
        }

        public static SchemaSet Load(string path, Action<string> progress = null, CancellationToken ct = default(CancellationToken))
        {
            SourceLoader.Source source = SourceLoader.Resolve(path);
            SchemaSet set = new SchemaSet(source.RootPath, source.Kind);
            set.FileCount = source.Files.Count;
            set.Warnings.AddRange(source.Warnings);
            if (progress != null) progress("Parsing " + source.Files.Count + " files in " + source.RootPath);

            List<Extracted>[] results = new List<Extracted>[source.Files.Count];
            List<string>[] warnings = new List<string>[source.Files.Count];
            int done = 0;

            // Each file writes only its own slot in results and warnings, so no locking is needed
            // and Merge sees the files in source order whatever order the threads finish in.
            // Cancellation surfaces as an OperationCanceledException out of Parallel.For, before
            // anything is merged.
            Parallel.For(0, source.Files.Count, new ParallelOptions { CancellationToken = ct }, i =>
            {
                List<string> w = new List<string>();
                results[i] = ExtractFile(source.RootPath, source.Files[i], w);
                warnings[i] = w;
                int d = Interlocked.Increment(ref done);
                // The progress callback runs on worker threads, possibly several at once, about
                // every 250 files (250, 500, ...). Interlocked keeps the count exact across
                // threads.
                if (progress != null && d % 250 == 0)
                    progress("Parsed " + d + " of " + source.Files.Count + " files in " + source.RootPath);
            });

            foreach (List<string> w in warnings)
                set.Warnings.AddRange(w);

            // Merge runs only after every file is parsed, because a child statement in one file
            // may belong to an object defined in another.
            Merge(set, results.SelectMany(r => r));
            return set;
        }

        /// <summary>Builds a set straight from in-memory scripts (path -> text). For tests.</summary>
        public static SchemaSet FromScripts(IEnumerable<KeyValuePair<string, string>> scripts, SourceKind kind = SourceKind.Folder)
        {
            SchemaSet set = new SchemaSet(string.Empty, kind);
            List<Extracted> all = new List<Extracted>();
            foreach (KeyValuePair<string, string> script in scripts)
            {
                all.AddRange(ExtractText(script.Key, script.Key, script.Value, set.Warnings));
                set.FileCount++;
            }
            Merge(set, all);
            return set;
        }

        private static List<Extracted> ExtractFile(string root, string file, List<string> warnings)
        {
            try
            {
                string text = File.ReadAllText(file);
                return ExtractText(file, SourceLoader.MakeRelative(root, file), text, warnings);
            }
            catch (Exception ex)
            {
                warnings.Add(SourceLoader.MakeRelative(root, file) + ": " + ex.Message);
                return new List<Extracted>();
            }
        }

        private static List<Extracted> ExtractText(string file, string relative, string text, List<string> warnings)
        {
            List<Extracted> items = new List<Extracted>();
            text = PrepareSqlCmd(text);

            // The whole file is parsed first. The batch-by-batch path below runs only when this
            // reports any error.
            TSqlScript script = Sql.NewParser().Parse(new StringReader(text), out IList<ParseError> errors) as TSqlScript;
            if (errors.Count == 0)
            {
                ExtractScript(script, file, relative, items);
                return items;
            }

            // A file the parser rejected — usually a GO-separated script with a batch it can't read
            // (custom extension functions, sqlcmd directives, legacy syntax). Re-parse batch by batch:
            // the readable batches keep their objects, the rest are lifted by header text below.
            int line = 0;
            // SETs in a batch of their own lead into the next batch's object, as in the whole-file path.
            List<SourceStatement> pendingSets = new List<SourceStatement>();
            // Regex.Split drops the GO separator lines themselves, and the repeat count of "GO 5"
            // goes with them.
            foreach (string batch in GoLine.Split(text))
            {
                // This counts every batch, empty ones included, so the number in the warning and
                // in the fallback name matches the batch's position in the file rather than a line
                // number.
                line++;
                if (batch.Trim().Length == 0) continue;
                TSqlScript part = Sql.NewParser().Parse(new StringReader(batch), out IList<ParseError> partErrors) as TSqlScript;
                if (partErrors.Count == 0)
                {
                    ExtractScript(part, file, relative, items, pendingSets);
                    continue;
                }
                ParseError err = partErrors[0];
                warnings.Add(string.Format("{0}: batch {1} didn't parse (line {2}: {3}); compared as text.",
                    relative, line, err.Line, err.Message));
                Extracted unparsed = Unparsed(file, relative, batch, line);
                unparsed.Statements.InsertRange(0, pendingSets);
                pendingSets.Clear();
                items.Add(unparsed);
            }
            return items;
        }

        /// <summary>
        /// The text pre-pass for content the DOM rejects but compares fine as text: sqlcmd
        /// directives (`:r`, `:setvar`, `:on`/`:off error` … — one per line, so commenting the
        /// whole line out loses nothing) and `$(NAME)` variables, which are quoted into a
        /// bracketed identifier (`USE [$(DB)]`). Both rewrites keep the hashed text readable so
        /// reports stay useful; a variable is a variable on both sides.
        /// </summary>
        private static string PrepareSqlCmd(string text)
        {
            // Fast path: with no ':' and no "$(" anywhere, neither rewrite can match.
            if (text.IndexOf(':') < 0 && text.IndexOf("$(", StringComparison.Ordinal) < 0)
                return text;

            // A colon at the start of a line, after optional indentation and before a letter, is
            // turned into a comment. The indentation is kept. Example: "  :setvar DB x" becomes "
            // --:setvar DB x".
            text = Regex.Replace(text, @"^([ \t]*):(?=[A-Za-z])", "$1--:", RegexOptions.Multiline);
            // Only bare variables are wrapped. One already preceded by '[' or a word character, or
            // followed by ']', is left alone, so "[$(DB)]" is not wrapped twice. Example: "USE
            // $(DB)" becomes "USE [$(DB)]".
            return Regex.Replace(text, @"(?<![\[\w])\$\((\w+)\)(?!\])", "[$($1)]");
        }

        /// <summary>
        /// Matches a whole GO line, any case, with an optional repeat count and trailing "--"
        /// comment. The optional \r lets it match CRLF files in Multiline mode.
        /// </summary>
        private static readonly Regex GoLine = new Regex(
            @"^[ \t]*GO(?:[ \t]+\d+)?[ \t]*(?:--[^\r\n]*)?\r?$",
            RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

        /// <summary>
        /// The header may follow any mix of whitespace, line comments and block comments. The name
        /// may have several parts, each bracketed, double-quoted or bare.
        /// </summary>
        private static readonly Regex UnparsedHeader = new Regex(
            @"^(?:\s|--[^\n]*\n|/\*.*?\*/)*(?:CREATE(?:\s+OR\s+ALTER)?|ALTER)\s+(?<kind>PROC(?:EDURE)?|VIEW|FUNCTION|TRIGGER|TABLE|SYNONYM|SEQUENCE)\s+(?<name>(?:\[[^\]]+\]|""[^""]+""|[\w@#$]+)(?:\s*\.\s*(?:\[[^\]]+\]|""[^""]+""|[\w@#$]+))*)",
            RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);

        private static readonly SchemaObjectType[] TableOrView = { SchemaObjectType.Table, SchemaObjectType.View };

        /// <summary>
        /// Lifts an object out of a batch the parser rejected, by the CREATE|ALTER &lt;kind&gt;
        /// header. Body compares fall back to hashed text exactly as for parsed batches.
        /// </summary>
        private static Extracted Unparsed(string file, string relative, string batch, int index)
        {
            // This is the fallback when no header is found. The file path plus batch number keeps
            // each such object distinct, for example "procs/a.sql #3".
            Extracted item = new Extracted
            {
                Type = SchemaObjectType.Other,
                Schema = string.Empty,
                Name = relative + " #" + index
            };

            Match m = UnparsedHeader.Match(batch);
            if (m.Success)
            {
                // Splits the matched name into its parts and strips brackets and quotes.
                // "[sales].[Orders]" gives sales and Orders, and "db.sales.Orders" gives schema
                // sales, name Orders.
                List<string> parts = Regex.Matches(m.Groups["name"].Value, @"\[[^\]]+\]|""[^""]+""|[\w@#$]+")
                                          .Cast<Match>()
                                          .Select(p => p.Value.Trim('[', ']', '"'))
                                          .ToList();
                item.Name = parts[parts.Count - 1];
                // A one-part name falls back to dbo, matching NameOf for parsed statements.
                item.Schema = parts.Count > 1 ? parts[parts.Count - 2] : "dbo";
                // The default arm covers both PROC and PROCEDURE, the only other kinds the header
                // can match.
                item.Type = m.Groups["kind"].Value.ToUpperInvariant() switch
                {
                    "VIEW" => SchemaObjectType.View,
                    "FUNCTION" => SchemaObjectType.Function,
                    "TRIGGER" => SchemaObjectType.Trigger,
                    "TABLE" => SchemaObjectType.Table,
                    "SYNONYM" => SchemaObjectType.Synonym,
                    "SEQUENCE" => SchemaObjectType.Sequence,
                    _ => SchemaObjectType.Procedure
                };
            }

            // The raw batch is kept whole and flagged unparsed, so it compares as text.
            item.Statements.Add(new SourceStatement(file, relative, batch.Trim(), false) { Parsed = false });
            return item;
        }

        private static void ExtractScript(TSqlScript script, string file, string relative, List<Extracted> items,
                                          List<SourceStatement> pendingSets = null)
        {
            // cursor marks the first token not yet given to a statement.
            IList<TSqlParserToken> tokens = script.ScriptTokenStream;
            int cursor = 0;
            pendingSets ??= new List<SourceStatement>();

            foreach (TSqlBatch batch in script.Batches)
            {
                foreach (TSqlStatement statement in batch.Statements)
                {
                    StringBuilder text = new StringBuilder();
                    // Text runs from the end of the previous statement through this one. Comments
                    // and blank lines before a statement therefore travel with it. The EndOfFile
                    // token has no text to append, and a GO between the batches belongs to
                    // neither statement.
                    for (int i = cursor; i <= statement.LastTokenIndex && i < tokens.Count; i++)
                    {
                        if (tokens[i].TokenType == TSqlTokenType.EndOfFile || tokens[i].TokenType == TSqlTokenType.Go) continue;
                        text.Append(tokens[i].Text);
                    }
                    cursor = statement.LastTokenIndex + 1;
                    string sql = text.ToString().Trim();

                    // SET options and cosmetic commands (SET QUOTED_IDENTIFIER / NOCOUNT / TEXTSIZE
                    // and friends) that lead into the next object statement are part of its CREATE
                    // script — otherwise they'd compare against whatever happens to precede that
                    // object in the other source.
                    if (statement is SetOnOffStatement or SetTextSizeStatement or SetCommandStatement)
                    {
                        // SETs are held back, not turned into objects. SETs after the last
                        // statement of a file are never attached to any object.
                        pendingSets.Add(new SourceStatement(file, relative, sql, true));
                        continue;
                    }

                    // USE / PRINT are scaffolding, not part of what gets compared.
                    if (statement is UseStatement or PrintStatement)
                        continue;

                    Extracted item = Classify(statement);
                    // Pending SETs go before the statement so the combined script keeps source
                    // order.
                    item.Statements.AddRange(pendingSets);
                    pendingSets.Clear();
                    item.Statements.Add(new SourceStatement(file, relative, sql, false));
                    items.Add(item);
                }
            }
        }

        private static (string Schema, string Name) NameOf(SchemaObjectName name, string defaultSchema = "dbo")
        {
            // A null name gives the default schema and an empty object name, not an exception.
            return (name?.SchemaIdentifier?.Value ?? defaultSchema, name?.BaseIdentifier?.Value ?? string.Empty);
        }

        private static Extracted Def(SchemaObjectType type, SchemaObjectName name)
        {
            (string schema, string objectName) = NameOf(name);
            return new Extracted { Type = type, Schema = schema, Name = objectName };
        }

        private static Extracted Def(SchemaObjectType type, string schema, string name)
        {
            return new Extracted { Type = type, Schema = schema ?? string.Empty, Name = name ?? string.Empty };
        }

        private static Extracted Child(SchemaObjectName owner, params SchemaObjectType[] candidates)
        {
            (string schema, string name) = NameOf(owner);
            // A child gets no Type of its own. Merge resolves it to the owner through
            // OwnerCandidates.
            return new Extracted { Schema = schema, Name = name, OwnerCandidates = candidates };
        }

        private static Extracted Child(string schema, string name, params SchemaObjectType[] candidates)
        {
            return new Extracted { Schema = schema ?? string.Empty, Name = name ?? string.Empty, OwnerCandidates = candidates };
        }

        private static Extracted Classify(TSqlStatement statement)
        {
            switch (statement)
            {
                case CreateTableStatement t:
                    return Def(SchemaObjectType.Table, t.SchemaObjectName);

                // CREATE/DROP TRIGGER: a table trigger comes out as an AlterTableStatement wrapping
                // which triggers it adds or drops. The trigger deploys to its own file and object.
                case AlterTableTriggerModificationStatement tt when tt.TriggerNames.Count == 1:
                    return Child(((AlterTableStatement)tt).SchemaObjectName.SchemaIdentifier?.Value ?? "dbo",
                                 tt.TriggerNames[0].Value, SchemaObjectType.Trigger);
                case AlterTableStatement a:
                    return Child(a.SchemaObjectName, SchemaObjectType.Table);
                case CreateIndexStatement ix:
                    return Child(ix.OnName, TableOrView);
                case CreateColumnStoreIndexStatement cs:
                    return Child(cs.OnName, TableOrView);
                case CreateXmlIndexStatement xi:
                    return Child(xi.OnName, TableOrView);
                case CreateSelectiveXmlIndexStatement sx:
                    return Child(sx.OnName, TableOrView);
                case CreateSpatialIndexStatement si:
                    return Child(si.Object, TableOrView);
                case CreateFullTextIndexStatement fi:
                    return Child(fi.OnName, TableOrView);
                case AlterIndexStatement ai:
                    return Child(ai.OnName, TableOrView);
                case CreateStatisticsStatement cstat:
                    return Child(cstat.OnName, TableOrView);

                case ViewStatementBody v:
                    return Def(SchemaObjectType.View, v.SchemaObjectName);
                case ProcedureStatementBody p:
                    return Def(SchemaObjectType.Procedure, p.ProcedureReference?.Name);
                case FunctionStatementBody f:
                    return Def(SchemaObjectType.Function, f.Name);

                case TriggerStatementBody tr:
                    if (tr.TriggerObject?.TriggerScope == TriggerScope.Normal)
                    {
                        (string schema, string table) = NameOf(tr.TriggerObject.Name);
                        (string trigSchema, string trigName) = NameOf(tr.Name, schema);
                        // Parent records the owning table as "schema.table".
                        return new Extracted { Type = SchemaObjectType.Trigger, Schema = trigSchema, Name = trigName, Parent = schema + "." + table };
                    }
                    // A database or server scoped trigger has no schema, and its name is its key.
                    return Def(SchemaObjectType.DatabaseTrigger, string.Empty, tr.Name?.BaseIdentifier?.Value);

                case EnableDisableTriggerStatement et when et.TriggerNames.Count == 1 && et.TriggerObject?.TriggerScope == TriggerScope.Normal:
                    string tableSchema = NameOf(et.TriggerObject.Name).Schema;
                    (string owningSchema, string owningName) = NameOf(et.TriggerNames[0], tableSchema);
                    return Child(owningSchema, owningName, SchemaObjectType.Trigger);

                // The table-type case is placed before the general CREATE TYPE case so it is
                // classified as a TableType.
                case CreateTypeTableStatement tt2:
                    return Def(SchemaObjectType.TableType, tt2.Name);
                case CreateTypeStatement ct:
                    return Def(SchemaObjectType.UserDefinedType, ct.Name);

                case CreateSequenceStatement seq:
                    return Def(SchemaObjectType.Sequence, seq.Name);
                case AlterSequenceStatement aseq:
                    return Child(aseq.Name, SchemaObjectType.Sequence);

                case CreateSynonymStatement syn:
                    return Def(SchemaObjectType.Synonym, syn.Name);

                case CreateSchemaStatement cs2:
                    return Def(SchemaObjectType.Schema, string.Empty, cs2.Name?.Value);
                case AlterSchemaStatement ascm:
                    return Child(string.Empty, ascm.Name?.Value, SchemaObjectType.Schema);

                case CreateUserStatement user:
                    return Def(SchemaObjectType.User, string.Empty, user.Name?.Value);
                case AlterUserStatement auser:
                    return Child(string.Empty, auser.Name?.Value, SchemaObjectType.User);
                case CreateRoleStatement role:
                    return Def(SchemaObjectType.Role, string.Empty, role.Name?.Value);
                case AlterRoleStatement arole:
                    return Child(string.Empty, arole.Name?.Value, SchemaObjectType.Role);
                case CreateLoginStatement login:
                    return Def(SchemaObjectType.Login, string.Empty, login.Name?.Value);

                case SecurityStatement sec:
                    IList<Identifier> names = sec.SecurityTargetObject?.ObjectName?.MultiPartIdentifier?.Identifiers;
                    // A GRANT/DENY/REVOKE with no object target, a database-level permission,
                    // collects under the single name "(database)".
                    if (names == null || names.Count == 0)
                        return Def(SchemaObjectType.Permissions, string.Empty, "(database)");
                    return Def(SchemaObjectType.Permissions, names.Count > 1 ? names[names.Count - 2].Value : string.Empty,
                                                            names[names.Count - 1].Value);

                case ExecuteStatement exec:
                    return ClassifyExec(exec);

                default:
                    return Other(statement);
            }
        }

        /// <summary>
        /// Calls whose effect on the model is recognisable: extended properties and role membership.
        /// Other calls become objects of their own (see <see cref="Other"/>) so a deployment step
        /// that does something we can't name still shows up instead of silently vanishing.
        /// </summary>
        private static Extracted ClassifyExec(ExecuteStatement exec)
        {
            if (ExtendedProperty.TryParse(exec, out ExtendedProperty ep))
            {
                // Extended properties are matched most specific first: trigger, then a level-1
                // object, then a schema. Anything else is database-level.
                if (string.Equals(ep.Level2Type, "TRIGGER", StringComparison.OrdinalIgnoreCase))
                    return Child(ep.Level0Name, ep.Level2Name, SchemaObjectType.Trigger);
                if (ep.Level1Name != null)
                    return Child(ep.Level0Name ?? "dbo", ep.Level1Name, ExtendedProperty.OwnerTypes(ep.Level1Type));
                if (ep.Level0Name != null && string.Equals(ep.Level0Type, "SCHEMA", StringComparison.OrdinalIgnoreCase))
                    return Child(string.Empty, ep.Level0Name, SchemaObjectType.Schema);
                return Def(SchemaObjectType.ExtendedProperties, string.Empty, "(database)");
            }

            string proc = ExtendedProperty.ProcedureName(exec) ?? string.Empty;
            if (proc.Equals("sp_addrolemember", StringComparison.OrdinalIgnoreCase))
            {
                string role = ExtendedProperty.Arguments(exec, "@rolename", "@membername")
                                              .FirstOrDefault(a => a.Key.Equals("@rolename", StringComparison.OrdinalIgnoreCase)).Value;
                return Child(string.Empty, role, SchemaObjectType.Role);
            }
            if (proc.Equals("sp_addrole", StringComparison.OrdinalIgnoreCase))
            {
                var args = ExtendedProperty.Arguments(exec, "@rolename");
                return Def(SchemaObjectType.Role, string.Empty, args.FirstOrDefault().Value);
            }

            return Other(exec);
        }

        private static Extracted Other(TSqlStatement statement)
        {
            // Best effort: pull the first name out of the statement's parse tree for a readable name.
            FirstNameFinder finder = new FirstNameFinder();
            statement.Accept(finder);
            string kind = statement.GetType().Name;
            // The type name is shortened for display, for example DropTableStatement becomes
            // "DropTable".
            if (kind.EndsWith("Statement", StringComparison.Ordinal))
                kind = kind.Substring(0, kind.Length - "Statement".Length);
            // Two unrecognised statements with the same kind and first name merge into one object.
            return Def(SchemaObjectType.Other, finder.Schema ?? string.Empty, kind + " " + (finder.Name ?? "(unnamed)"));
        }

        private static void Merge(SchemaSet set, IEnumerable<Extracted> extracted)
        {
            // Children are set aside until every defining statement has been added, so an owner
            // defined later in the sequence is still found.
            List<Extracted> children = new List<Extracted>();

            foreach (Extracted item in extracted)
            {
                if (item.IsChild)
                {
                    children.Add(item);
                    continue;
                }
                SchemaObject obj = GetOrAdd(set, item.Type, item.Schema, item.Name);
                // When a trigger appears more than once, the last Parent seen wins.
                if (item.Parent != null)
                    obj.Parent = item.Parent;
                // Statements append in extraction order, so an object defined twice keeps both
                // definitions.
                obj.Statements.AddRange(item.Statements);
            }

            foreach (Extracted child in children)
            {
                SchemaObject target = null;
                foreach (SchemaObjectType type in child.OwnerCandidates)
                {
                    // TryGetValue resets target to null on a miss, so after the loop target is
                    // non-null only if some candidate key exists. Candidates are tried in order:
                    // for an index, a table of that name wins over a view.
                    if (set.Objects.TryGetValue(SchemaObject.MakeKey(type, child.Schema, child.Name), out target))
                        break;
                }
                if (target == null)
                    target = GetOrAdd(set, child.OwnerCandidates[0], child.Schema, child.Name);
                target.Statements.AddRange(child.Statements);
            }
        }

        private static SchemaObject GetOrAdd(SchemaSet set, SchemaObjectType type, string schema, string name)
        {
            string key = SchemaObject.MakeKey(type, schema, name);
            if (!set.Objects.TryGetValue(key, out SchemaObject obj))
            {
                obj = new SchemaObject(type, schema, name);
                set.Objects.Add(key, obj);
            }
            return obj;
        }

        /// <summary>
        /// Supplies a display name only. The first SchemaObjectName wins, and a bare Identifier
        /// counts only if no name has been set yet.
        /// </summary>
        private sealed class FirstNameFinder : TSqlFragmentVisitor
        {
            public string Schema, Name;
            public override void ExplicitVisit(SchemaObjectName node)
            {
                // These overrides do not call the base method, so the parts inside a
                // SchemaObjectName are not visited separately.
                if (Name != null) return;
                Schema = node.SchemaIdentifier?.Value;
                Name = node.BaseIdentifier?.Value;
            }
            public override void ExplicitVisit(Identifier node)
            {
                if (Name == null) Name = node.Value;
            }
        }
    }
}
