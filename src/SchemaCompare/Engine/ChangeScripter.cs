/*
 * Builds a T-SQL change script that turns the target schema into the source schema. Generate
 * passes each compare item that differs to a Run, which files statements into ten phase lists;
 * Finish joins those lists in phase order, puts a header comment above them and can wrap them in a
 * transaction. Tables are compared part by part through cached TableShape objects. Each shape is
 * built from two models of the table: one with every ignore option off, which supplies the text
 * that is written, and one with the user's options, which decides whether parts match. Other
 * objects are compared statement by statement. Modules are held back and ordered by the names
 * their bodies mention, and foreign keys on other tables are added in Finish once every table has
 * been seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace EvraTor.SchemaCompare.Engine {
    /// <summary>
    /// Writes the script that makes the target like the source: drops what the
    /// source doesn't have (when the options ask for it), creates what the target
    /// doesn't have, and alters what differs. Where only part of an object is
    /// wrong, only that part is changed: a column is added, its NULL-ability or
    /// default changed, an index or constraint swapped, without the rest of the
    /// object being rebuilt.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A difference that can't be written with the objects engine (a column's
    /// IDENTITY, its position, a table's own options) isn't changed: the script
    /// names it, and leaves the drop-and-re-create to a human with the schema
    /// right in front of them.
    /// </para>
    /// </remarks>
    public static class ChangeScripter {
        /// <summary>
        /// Each value is an index into _phases and also its place in the output, because Finish
        /// concatenates the lists in index order. Foreign keys are dropped before modules and
        /// tables, parts of tables are dropped before tables are changed, and foreign keys are
        /// added only after every table exists. PhaseCount sizes the array, so a new phase needs a
        /// value below it and a larger PhaseCount.
        /// </summary>
        const int DropForeignKeys = 0, DropModules = 1, DropTables = 2, DropTableParts = 3,
            DropOthers = 4, CreateContainers = 5, Tables = 6, Modules = 7, AddForeignKeys = 8,
            Others = 9, PhaseCount = 10;

        /// <summary>
        /// Items whose status is Identical are skipped. Every other item goes through Add in the
        /// order the enumerable gives it, which also sets the order of statements within a phase.
        /// Modules are the exception, since Finish re-sorts them. Finish has to come last, after
        /// every Add.
        /// </summary>
        public static ChangeScript Generate(IEnumerable<CompareItem> items, SchemaSet left, SchemaSet right,
                                            CompareOptions compare, ScriptOptions options) {
            // One Run holds all the state of a single script build. Finish appends to its phase
            // lists, so a Run is used for one call only.
            var r = new Run(left, right, compare, options);
            foreach (CompareItem item in items.Where(i => i.Status != CompareStatus.Identical))
                r.Add(item);
            return r.Finish();
        }

        sealed class Run
        {
            readonly SchemaSet _source, _target;
            /// <summary>
            /// _compare holds the user's options and decides whether two texts match. _faithful,
            /// built in the constructor, turns every ignore flag off, so models built with it keep
            /// comments, names, options and order as written for output.
            /// </summary>
            readonly CompareOptions _compare, _faithful;
            readonly ScriptOptions _options;
            /// <summary>
            /// When this is true, the left set is the source and the right set is the target. Every
            /// left/right choice below follows it.
            /// </summary>
            readonly bool _sourceIsLeft;
            readonly ChangeScript _result = new ChangeScript();
            /// <summary>
            /// The array holds one list per phase. Each entry becomes one GO-separated batch in
            /// Finish, or a comment block when it consists only of comment lines or starts with a
            /// REVIEW marker.
            /// </summary>
            readonly List<string>[] _phases = Enumerable.Range(0, PhaseCount).Select(_ => new List<string>()).ToArray();
            readonly List<PendingModule> _modules = new List<PendingModule>();
            /// <summary>
            /// Shapes are cached per SchemaObject, so the models of a table are built once even
            /// when AlterTable and ReferencingForeignKeys both ask for them. Edits made to a cached
            /// model, such as cleared system names, are therefore seen by later callers.
            /// </summary>
            readonly Dictionary<SchemaObject, TableShape> _shapes = new Dictionary<SchemaObject, TableShape>();
            /// <summary>
            /// The two foreign-key sets hold "TABLEKEY|constraint key" strings, so a foreign key
            /// reached both from AlterTable and from ReferencingForeignKeys is dropped or added
            /// only once. _rebuiltKeyTables and _droppedTables hold TableKey values of tables whose
            /// primary, unique or unique-index keys are dropped, or which are dropped outright.
            /// </summary>
            readonly HashSet<string> _droppedForeignKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase),
                _addedForeignKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase),
                _rebuiltKeyTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase),
                _droppedTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// This is set whenever a full-text index is created or dropped. Finish reads it to add
            /// a header note when the script runs inside a transaction.
            /// </summary>
            bool _hasFullText;

            public Run(SchemaSet left, SchemaSet right, CompareOptions compare, ScriptOptions options) {
                _options = options;
                _sourceIsLeft = options.LeftToRight;
                _source = _sourceIsLeft ? left : right;
                _target = _sourceIsLeft ? right : left;
                _compare = compare;
                // Every ignore flag is listed as false here so that Normalizer output built with
                // these options is the text as written. Scripting from _compare instead would emit
                // the normalized, possibly stripped text.
                _faithful = new CompareOptions {
                    IgnoreComments = false, IgnoreWhitespace = false, IgnoreCase = false, IgnoreBrackets = false,
                    IgnoreSemicolons = false, IgnoreSessionSettings = false, IgnoreCreateOrAlter = false,
                    IgnoreDefaultIndexOptions = false, IgnoreAllIndexOptions = false, IgnoreDefaultFilegroup = false,
                    IgnoreAllFilegroups = false, IgnoreCollation = false, IgnoreSystemNames = false,
                    IgnoreConstraintTrust = false, IgnoreRedundantParentheses = false, IgnoreColumnOrder = false,
                    IgnoreIndexes = false, IgnoreSchemaOwnerDbo = false, IgnoreExtendedProperties = false,
                    IgnoreSecurity = false
                };
            }

            /// <summary>
            /// Source text passes through the compare options' name mapping for the side the source
            /// sits on, MapLeftNames or MapRightNames, before it is written into the script.
            /// </summary>
            string ToTarget(string text) => _sourceIsLeft ? _compare.MapLeftNames(text) : _compare.MapRightNames(text);

            /// <summary>
            /// The two texts are put back into left/right order and only the right-hand text is
            /// name-mapped, then LineDiff compares them under the user's case and whitespace flags.
            /// A null text counts as empty, so two missing texts are equal.
            /// </summary>
            bool Same(string sourceText, string targetText) {
                string leftText = _sourceIsLeft ? sourceText : targetText;
                string rightText = _sourceIsLeft ? targetText : sourceText;
                return LineDiff.AreEqual(leftText ?? "", _compare.MapRightNames(rightText ?? ""), _compare.IgnoreCase, _compare.IgnoreWhitespace);
            }

            static string Q(string name) => Normalizer.Bracket(name);

            /// <summary>
            /// An empty schema gives just the bracketed name, for example "[Orders]". Otherwise the
            /// result is "[dbo].[Orders]".
            /// </summary>
            static string Qualified(SchemaObject obj) => obj.Schema.Length > 0 ? Q(obj.Schema) + "." + Q(obj.Name) : Q(obj.Name);

            /// <summary>
            /// A null or empty schema counts as dbo, and the result is upper-cased. Schema "" with
            /// name "Orders" and schema "dbo" with name "orders" both give "DBO.ORDERS", so a
            /// foreign key's reference matches the table object however each is written.
            /// </summary>
            static string TableKey(string schema, string name)
                => ((string.IsNullOrEmpty(schema) ? "dbo" : schema) + "." + name).ToUpperInvariant();

            static string TableKey(SchemaObject obj) => TableKey(obj.Schema, obj.Name);

            /// <summary>
            /// This builds an N-prefixed string literal with embedded quotes doubled. For example,
            /// O'Brien becomes N'O''Brien', and a null becomes N''.
            /// </summary>
            static string Literal(string s) => "N'" + (s ?? "").Replace("'", "''") + "'";

            /// <summary>
            /// The message goes into both the header's warning list and the phase, as a comment at
            /// the point where it applies.
            /// </summary>
            void Warn(int phase, string message) {
                _result.Warnings.Add(message);
                _phases[phase].Add("-- WARNING: " + message);
            }

            void Review(int phase, string message, string definition = null) {
                _result.Warnings.Add(message);
                var sb = new StringBuilder("-- REVIEW: ").Append(message);
                if (!string.IsNullOrWhiteSpace(definition))
                    sb.Append("\r\n/*\r\n").Append(definition.Trim().Replace("*/", "* /").Replace("/*", "/ *")).Append("\r\n*/");
                _phases[phase].Add(sb.ToString());
            }

            /// <summary>
            /// The object's type and qualified name go inside an N'...' literal, so single quotes
            /// in the name are doubled.
            /// </summary>
            void Print(int phase, string verb, SchemaObject obj)
                => _phases[phase].Add("PRINT N'" + verb + " " + obj.Type + " " + Qualified(obj).Replace("'", "''") + "'");

            /// <summary>
            /// Source and target are taken from the item according to the direction. An item with
            /// only a target object becomes a drop, and an item with neither side produces nothing.
            /// Created or Altered is counted here, before any statement is known to result, and
            /// Module can still end up writing nothing.
            /// </summary>
            public void Add(CompareItem item) {
                SchemaObject src = _sourceIsLeft ? item.Left : item.Right;
                SchemaObject dst = _sourceIsLeft ? item.Right : item.Left;
                if (src == null) {
                    if (dst != null) Drop(dst);
                    return;
                }
                bool create = dst == null;
                if (create) _result.Created++; else _result.Altered++;
                // Tables are compared part by part, and modules go through Module for dependency
                // ordering. Everything else is compared statement by statement, in the phase its
                // type needs.
                switch (src.Type) {
                    case SchemaObjectType.Table:
                        if (create) CreateTable(src); else AlterTable(src, dst);
                        break;
                    case SchemaObjectType.View:
                    case SchemaObjectType.Procedure:
                    case SchemaObjectType.Function:
                    case SchemaObjectType.Trigger:
                    case SchemaObjectType.DatabaseTrigger:
                        Module(src, dst);
                        break;
                    // Synonyms go in CreateContainers, ahead of tables and modules that may use
                    // them. An existing synonym is dropped and created again within that same
                    // phase.
                    case SchemaObjectType.Synonym:
                        if (create) {
                            Print(CreateContainers, "Creating", src);
                            Statements(src, null, CreateContainers);
                        } else {
                            // A synonym can't be altered in place.
                            Print(CreateContainers, "Altering", src);
                            _phases[CreateContainers].Add("DROP SYNONYM " + Qualified(dst));
                            Statements(src, null, CreateContainers);
                        }
                        break;
                    // An existing schema, type or sequence gets no PRINT of its own. Its
                    // statements are diffed, and Statements prints only when it is undoing a
                    // target-only object.
                    case SchemaObjectType.Schema:
                    case SchemaObjectType.TableType:
                    case SchemaObjectType.UserDefinedType:
                    case SchemaObjectType.Sequence:
                        if (create) {
                            Print(CreateContainers, "Creating", src);
                            Statements(src, null, CreateContainers);
                        } else Statements(src, dst, CreateContainers);
                        break;
                    // This branch covers users, roles and every other type not handled above. They
                    // go in the Others phase, which runs last.
                    default:
                        Print(Others, create ? "Creating" : "Altering", src);
                        Statements(src, dst, Others);
                        break;
                }
            }

            /// <summary>
            /// When drops aren't wanted, the object is only listed in NotDropped, which the header
            /// shows, and Dropped isn't counted.
            /// </summary>
            void Drop(SchemaObject target) {
                if (!_options.IncludeDrops) {
                    _result.NotDropped.Add(target.Type + " " + target.DisplayName);
                    return;
                }
                string name = Qualified(target);
                string drop = null;
                switch (target.Type) {
                    case SchemaObjectType.Table: drop = "DROP TABLE IF EXISTS " + name; break;
                    case SchemaObjectType.View: drop = "DROP VIEW IF EXISTS " + name; break;
                    case SchemaObjectType.Procedure: drop = "DROP PROCEDURE IF EXISTS " + name; break;
                    case SchemaObjectType.Function: drop = "DROP FUNCTION IF EXISTS " + name; break;
                    case SchemaObjectType.Trigger: drop = "DROP TRIGGER IF EXISTS " + name; break;
                    case SchemaObjectType.DatabaseTrigger: drop = "DROP TRIGGER IF EXISTS " + Q(target.Name) + " ON DATABASE"; break;
                    case SchemaObjectType.TableType:
                    case SchemaObjectType.UserDefinedType: drop = "DROP TYPE IF EXISTS " + name; break;
                    case SchemaObjectType.Sequence: drop = "DROP SEQUENCE IF EXISTS " + name; break;
                    case SchemaObjectType.Synonym: drop = "DROP SYNONYM IF EXISTS " + name; break;
                    case SchemaObjectType.Schema: drop = "DROP SCHEMA IF EXISTS " + Q(target.Name); break;
                    case SchemaObjectType.User: drop = "DROP USER IF EXISTS " + Q(target.Name); break;
                    case SchemaObjectType.Role: drop = "DROP ROLE IF EXISTS " + Q(target.Name); break;
                }
                // Modules and synonyms go in DropModules, which runs before DropTables, so views
                // and procedures that use a table are gone before the table is. Types, sequences,
                // schemas, users and roles go in DropOthers, after tables.
                int phase = target.Type == SchemaObjectType.Table ? DropTables
                    : target.Type == SchemaObjectType.View || target.Type == SchemaObjectType.Procedure
                        || target.Type == SchemaObjectType.Function || target.Type == SchemaObjectType.Trigger
                        || target.Type == SchemaObjectType.DatabaseTrigger || target.Type == SchemaObjectType.Synonym
                        ? DropModules : DropOthers;

                // Any type not named in the switch above is undone statement by statement in the
                // Others phase. It isn't counted in Dropped.
                if (drop == null) {   // no DROP for this type: undo its statements instead
                    Statements(null, target, Others);
                    return;
                }
                _result.Dropped++;
                // The table is recorded so that ReferencingForeignKeys drops the foreign keys of
                // other tables that point at it.
                if (target.Type == SchemaObjectType.Table) {
                    Warn(phase, name + " is dropped, with every row in it.");
                    _droppedTables.Add(TableKey(target));
                }
                Print(phase, "Dropping", target);
                _phases[phase].Add(drop);
            }

            // ---- tables ---------------------------------------------------

            sealed class TableShape
            {
                /// <summary>
                /// The column, constraint and index lists pair entry i of the Faithful model with
                /// entry i of the Compared model. This assumes both models list parts in the same
                /// order, and stops at the shorter list.
                /// </summary>
                public Normalizer.TableModel Faithful, Compared;
                public readonly List<ColumnPart> Columns = new List<ColumnPart>();
                public readonly List<ConstraintPart> Constraints = new List<ConstraintPart>();
                public readonly List<IndexPart> Indexes = new List<IndexPart>();
                public string QualifiedName;
                /// <summary>
                /// These copy the options at build time. When they are false, AlterTable neither
                /// compares nor scripts indexes, or extended properties.
                /// </summary>
                public bool HasIndexes, HasProperties;
            }

            sealed class ColumnPart
            {
                /// <summary>
                /// CompareText is the canonical column text without its default. DefaultCompareText
                /// is the default alone, and IdentityText is the identity options alone, each empty
                /// when absent. Keeping them apart lets a changed default be swapped without
                /// touching the column, and an identity change be reviewed rather than altered.
                /// </summary>
                public string Name, CompareText, DefaultCompareText, IdentityText;
                public ColumnDefinition Faithful, Compared;
                /// <summary>
                /// This reads the Compared column, which Shape leaves with its default restored.
                /// </summary>
                public bool IsComputed => Compared.ComputedColumnExpression != null;
            }

            sealed class ConstraintPart
            {
                /// <summary>
                /// Key is the compared model's constraint name, or the canonical text when the
                /// constraint is unnamed, so unnamed constraints match by content. Columns lets
                /// AlterTable rebuild a constraint over a dropped or altered column.
                /// ReferencedTable is the TableKey of a foreign key's target.
                /// </summary>
                public string Key, Name, CompareText, ReferencedTable;
                public HashSet<string> Columns;
                public ConstraintDefinition Faithful;
                /// <summary>
                /// This comes from the faithful model's constraint entry. It makes the constraint
                /// be added WITH NOCHECK, so existing rows aren't checked.
                /// </summary>
                public bool NotTrusted;
                public bool IsForeignKey => Faithful is ForeignKeyConstraintDefinition;
                public bool IsKey => Faithful is UniqueConstraintDefinition;
                /// <summary>
                /// IsKey covers both UNIQUE and PRIMARY KEY constraints, and IsPrimaryKey only the
                /// latter.
                /// </summary>
                public bool IsPrimaryKey => Faithful is UniqueConstraintDefinition unique && unique.IsPrimaryKey;
            }

            sealed class IndexPart
            {
                /// <summary>
                /// Text is the faithful statement used when creating, and CompareText is the
                /// canonical text used for matching. An index with IsAlter set is never dropped by
                /// AlterTable. Columns is compared with the columns dropped or altered there.
                /// </summary>
                public string Key, Name, Text, CompareText;
                public bool IsUnique, IsAlter, IsFullText;
                public HashSet<string> Columns;
            }

            /// <summary>
            /// The result is cached per object. Both models are built from the same object with
            /// different options, and their parts are paired by position.
            /// </summary>
            TableShape Shape(SchemaObject obj) {
                if (_shapes.TryGetValue(obj, out TableShape cached)) return cached;
                Normalizer.TableModel faithful = Normalizer.BuildTable(obj, _faithful);
                Normalizer.TableModel compared = Normalizer.BuildTable(obj, _compare);
                var shape = new TableShape { Faithful = faithful, Compared = compared, QualifiedName = Qualified(obj) };
                for (int i = 0; i < faithful.Columns.Count && i < compared.Columns.Count; i++) {
                    ColumnDefinition column = faithful.Columns[i];
                    ColumnDefinition canonical = compared.Columns[i];
                    DefaultConstraintDefinition defaults = canonical.DefaultConstraint;
                    // The default is detached from the canonical column only while its text is
                    // generated, so CompareText leaves it out. Without this, a changed default
                    // would count as a changed column and trigger an ALTER COLUMN.
                    canonical.DefaultConstraint = null;
                    IdentityOptions identity = canonical.IdentityOptions;
                    string identityText = identity == null ? "" : Normalizer.Generate(identity);
                    string columnText = Normalizer.GenerateCanonical(canonical, _compare);
                    // The default is put back because the Compared column is used later, by
                    // AlterColumnText and IsComputed.
                    canonical.DefaultConstraint = defaults;
                    shape.Columns.Add(new ColumnPart {
                        Name = column.ColumnIdentifier.Value, Faithful = column, Compared = canonical,
                        CompareText = columnText, IdentityText = identityText,
                        DefaultCompareText = defaults == null ? "" : Normalizer.GenerateCanonical(defaults, _compare)
                    });
                }
                for (int i = 0; i < faithful.Constraints.Count && i < compared.Constraints.Count; i++) {
                    (ConstraintDefinition constraint, bool notTrusted) = faithful.Constraints[i];
                    ConstraintDefinition canonical = compared.Constraints[i].Item1;
                    string canonicalText = Normalizer.GenerateCanonical(canonical, _compare);
                    // An unnamed constraint falls back to its canonical text as its Key. Two
                    // unnamed constraints with the same text therefore share a key, and Index
                    // keeps only the first.
                    var part = new ConstraintPart {
                        Faithful = constraint, NotTrusted = notTrusted, Name = constraint.ConstraintIdentifier?.Value,
                        CompareText = canonicalText, Key = canonical.ConstraintIdentifier?.Value ?? canonicalText,
                        Columns = Normalizer.ColumnsOf(constraint)
                    };
                    // The reference is turned into a TableKey, so a reference written without a
                    // schema, such as Orders, matches the table dbo.Orders.
                    if (constraint is ForeignKeyConstraintDefinition fk && fk.ReferenceTableName != null)
                        part.ReferencedTable = TableKey(fk.ReferenceTableName.SchemaIdentifier?.Value, fk.ReferenceTableName.BaseIdentifier.Value);
                    shape.Constraints.Add(part);
                }
                // With indexes ignored, the shape's index list stays empty and HasIndexes is
                // false.
                shape.HasIndexes = !_compare.IgnoreIndexes;
                if (shape.HasIndexes)
                    for (int i = 0; i < faithful.Indexes.Count && i < compared.Indexes.Count; i++) {
                        Normalizer.IndexPart source = faithful.Indexes[i], canonical = compared.Indexes[i];
                        shape.Indexes.Add(new IndexPart {
                            Key = canonical.Key, Name = source.Name, Text = source.Text, CompareText = canonical.Text,
                            IsUnique = source.IsUnique, IsAlter = source.IsAlter, IsFullText = source.IsFullText,
                            Columns = source.Columns
                        });
                    }
                shape.HasProperties = !_compare.IgnoreExtendedProperties;
                _shapes[obj] = shape;
                return shape;
            }

            // Normalized, but with the system-generated name left off, so a
            // constraint that exists only under another name still creates.
            static string ConstraintText(ConstraintDefinition c) {
                // The identifier is restored after generating because the same definition stays in
                // the cached shape, where DropConstraint still needs its name.
                Identifier saved = c.ConstraintIdentifier;
                if (Normalizer.IsSystemName(saved?.Value)) c.ConstraintIdentifier = null;
                string text = Normalizer.GenerateCanonical(c);
                c.ConstraintIdentifier = saved;
                return text;
            }

            /// <summary>
            /// The constraint is added WITH NOCHECK when it was untrusted in the source, so it is
            /// created untrusted again without checking the existing rows.
            /// </summary>
            string AddConstraint(string table, ConstraintPart c)
                => ToTarget("ALTER TABLE " + table + (c.NotTrusted ? " WITH NOCHECK" : "") + " ADD " + ConstraintText(c.Faithful));

            /// <summary>
            /// Columns and trusted non-foreign-key constraints are put into the faithful CREATE
            /// TABLE and written as one statement. Untrusted constraints, indexes, tail lines and
            /// properties follow in the Tables phase. Foreign keys and NOCHECK lines wait for the
            /// AddForeignKeys phase, after every table exists.
            /// </summary>
            void CreateTable(SchemaObject source) {
                TableShape shape = Shape(source);
                Normalizer.TableModel faithful = shape.Faithful;
                if (faithful.Create == null || faithful.Definition == null) {
                    // Not readable as a CREATE TABLE: hand the source's own text over.
                    Print(Tables, "Creating", source);
                    Review(Tables, shape.QualifiedName + " couldn't be read as a CREATE TABLE; its statements are scripted as written.");
                    // Session-setting statements are left out here. Every other statement is
                    // written as the source has it, after name mapping.
                    foreach (SourceStatement st in source.Statements.Where(s => !s.IsSessionSetting))
                        _phases[Tables].Add(ToTarget(st.Text.Trim()));
                    return;
                }
                Print(Tables, "Creating", source);
                // Each faithful column is attached to the definition. A default with a
                // system-generated name loses that name, so the server names it afresh instead of
                // clashing with the name the source server gave it.
                foreach (ColumnPart column in shape.Columns) {
                    DefaultConstraintDefinition defaults = column.Faithful.DefaultConstraint;
                    if (defaults != null && Normalizer.IsSystemName(defaults.ConstraintIdentifier?.Value))
                        defaults.ConstraintIdentifier = null;
                    faithful.Definition.ColumnDefinitions.Add(column.Faithful);
                }
                // Foreign keys are left out here because their referenced table may not exist yet.
                // Untrusted constraints are left out too, since a constraint inside CREATE TABLE
                // can't be marked NOCHECK.
                foreach (ConstraintPart c in shape.Constraints.Where(c => !c.IsForeignKey && !c.NotTrusted)) {
                    if (Normalizer.IsSystemName(c.Faithful.ConstraintIdentifier?.Value))
                        c.Faithful.ConstraintIdentifier = null;
                    faithful.Definition.TableConstraints.Add(c.Faithful);
                }
                _phases[Tables].Add(ToTarget(Normalizer.GenerateCanonical(faithful.Create)));
                // The lists are emptied again after generating, so the cached model's definition
                // doesn't keep the columns and constraints attached just above.
                faithful.Definition.ColumnDefinitions.Clear();
                faithful.Definition.TableConstraints.Clear();

                foreach (ConstraintPart c in shape.Constraints.Where(c => !c.IsForeignKey && c.NotTrusted))
                    _phases[Tables].Add(AddConstraint(shape.QualifiedName, c));
                // Every index in the faithful model is created here, whether or not the comparison
                // ignores indexes. An inline INDEX clause becomes an ALTER TABLE ... ADD through
                // IndexCreateText.
                foreach (Normalizer.IndexPart index in faithful.Indexes)
                    _phases[Tables].Add(ToTarget(IndexCreateText(shape.QualifiedName, index.Text)));
                foreach (ConstraintPart c in shape.Constraints.Where(c => c.IsForeignKey))
                    AddForeignKey(source, shape, c);
                // The NOCHECK lines go in the AddForeignKeys phase, after this table's foreign
                // keys have been added earlier in that same phase.
                foreach (string line in faithful.Disabled)
                    _phases[AddForeignKeys].Add(ToTarget(line));
                foreach (string line in faithful.Tail)
                    _phases[Tables].Add(ToTarget(line));
                foreach (ExtendedProperty p in faithful.Properties)
                    _phases[Tables].Add(ToTarget(p.ToScript()));
                _hasFullText |= faithful.Indexes.Any(i => i.IsFullText);
            }

            /// <summary>
            /// For example, "INDEX IX_A (A)" on [dbo].[T] becomes "ALTER TABLE [dbo].[T] ADD INDEX
            /// IX_A (A)". Any other text, such as a CREATE INDEX statement, is returned as it is.
            /// </summary>
            static string IndexCreateText(string table, string text) {
                // An INDEX listed inside a CREATE TABLE is added with ALTER TABLE.
                if (text.StartsWith("INDEX ", StringComparison.OrdinalIgnoreCase))
                    return "ALTER TABLE " + table + " ADD " + text;
                return text;
            }

            /// <summary>
            /// The first caller for a given table and constraint key wins, and later calls write
            /// nothing. This keeps AlterTable and ReferencingForeignKeys from adding the same key
            /// twice.
            /// </summary>
            void AddForeignKey(SchemaObject table, TableShape shape, ConstraintPart c) {
                if (!_addedForeignKeys.Add(TableKey(table) + "|" + c.Key)) return;
                _phases[AddForeignKeys].Add(AddConstraint(shape.QualifiedName, c));
            }

            /// <summary>
            /// Duplicates are skipped in the same way as for adds. The drop goes in the
            /// DropForeignKeys phase, which runs before everything else.
            /// </summary>
            void DropForeignKey(SchemaObject table, TableShape shape, ConstraintPart c) {
                if (!_droppedForeignKeys.Add(TableKey(table) + "|" + c.Key)) return;
                DropConstraint(DropForeignKeys, shape.QualifiedName, c);
            }

            /// <summary>
            /// A named constraint is dropped by its name. An unnamed one is looked up on the
            /// server, by type for a primary key, by column for a default, and by referenced table
            /// and columns for a foreign key. Anything else is left for review.
            /// </summary>
            void DropConstraint(int phase, string table, ConstraintPart c) {
                if (c.Name != null) {
                    _phases[phase].Add("ALTER TABLE " + table + " DROP CONSTRAINT " + Q(c.Name));
                    return;
                }
                // A table has at most one primary key, so its parent table and type 'PK' identify
                // it.
                if (c.IsPrimaryKey) {
                    _phases[phase].Add(DropByLookup(table,
                        "SELECT name FROM sys.key_constraints WHERE parent_object_id = OBJECT_ID(" + Literal(table) + ") AND type = 'PK'"));
                    return;
                }
                if (c.Faithful is DefaultConstraintDefinition default_ && default_.Column != null) {
                    _phases[phase].Add(DropDefaultByLookup(table, default_.Column.Value));
                    return;
                }
                // An unnamed FOREIGN KEY: find it on the server by the table it
                // refers to and the columns it covers. A wrong pick fails the batch
                // and rolls everything back, so the match has to be exact.
                if (c.Faithful is ForeignKeyConstraintDefinition fk && fk.ReferenceTableName != null && fk.Columns.Count > 0) {
                    // The query matches a foreign key with the same parent and referenced table,
                    // the same number of columns, and no column outside this list. A key on (A, B)
                    // needs a count of 2 and no column other than 'A' or 'B', so a key on (A, C)
                    // isn't picked.
                    var columns = string.Join(", ", fk.Columns.Select(x => Literal(x.Value)));
                    _phases[phase].Add(DropByLookup(table,
                        "SELECT TOP (1) fk.name FROM sys.foreign_keys AS fk" +
                        " WHERE fk.parent_object_id = OBJECT_ID(" + Literal(table) + ")" +
                        " AND fk.referenced_object_id = OBJECT_ID(" + Literal(Normalizer.Name(fk.ReferenceTableName)) + ")" +
                        " AND (SELECT COUNT(*) FROM sys.foreign_key_columns AS fkc" +
                        " WHERE fkc.constraint_object_id = fk.object_id) = " + fk.Columns.Count +
                        " AND NOT EXISTS (SELECT 1 FROM sys.foreign_key_columns AS fkc" +
                        " JOIN sys.columns AS c ON c.object_id = fkc.parent_object_id AND c.column_id = fkc.parent_column_id" +
                        " WHERE fkc.constraint_object_id = fk.object_id AND c.name NOT IN (" + columns + "))"));
                    return;
                }
                // The constraint's canonical text is quoted in the REVIEW note so it can be
                // identified on the server.
                Review(phase, "An unnamed constraint on " + table + " needs dropping by hand, under whatever name the server gave it: " + c.CompareText);
            }

            static string DropByLookup(string table, string query)
                => "DECLARE @constraint sysname = (" + query + ");\r\n" +
                   "DECLARE @drop nvarchar(max) = N'ALTER TABLE " + table.Replace("'", "''") + " DROP CONSTRAINT ' + QUOTENAME(@constraint);\r\n" +
                   "IF @constraint IS NOT NULL EXECUTE sp_executesql @drop;";

            /// <summary>
            /// The default is found through its parent table and the column it is bound to, using
            /// the column's name.
            /// </summary>
            static string DropDefaultByLookup(string table, string column)
                => DropByLookup(table,
                    "SELECT dc.name FROM sys.default_constraints AS dc" +
                    " JOIN sys.columns AS c ON c.object_id = dc.parent_object_id AND c.column_id = dc.parent_column_id" +
                    " WHERE dc.parent_object_id = OBJECT_ID(" + Literal(table) + ") AND c.name = " + Literal(column));

            /// <summary>
            /// A named default is dropped directly. Otherwise it is found on the server by column
            /// name.
            /// </summary>
            void DropDefault(int phase, string table, ColumnPart column) {
                string name = column.Faithful.DefaultConstraint?.ConstraintIdentifier?.Value;
                _phases[phase].Add(name != null
                    ? "ALTER TABLE " + table + " DROP CONSTRAINT " + Q(name)
                    : DropDefaultByLookup(table, column.Name));
            }

            /// <summary>
            /// The column must have a default, since it is dereferenced without a check. A
            /// system-generated name is left off so the server picks a new one, and the expression
            /// comes from the faithful model.
            /// </summary>
            string AddDefault(string table, ColumnPart column) {
                DefaultConstraintDefinition defaults = column.Faithful.DefaultConstraint;
                string name = defaults.ConstraintIdentifier?.Value;
                string add = "ALTER TABLE " + table + " ADD "
                    + (name == null || Normalizer.IsSystemName(name) ? "" : "CONSTRAINT " + Q(name) + " ")
                    + "DEFAULT " + Normalizer.Generate(defaults.Expression) + " FOR " + Q(column.Name);
                return ToTarget(add);
            }

            static string AlterColumnText(ColumnDefinition column) {
                // ALTER COLUMN takes the type, NULL-ability and length, and nothing else.
                DefaultConstraintDefinition savedDefault = column.DefaultConstraint;
                // The identity and all column constraints are saved first, because the column
                // belongs to the cached shape and has to be restored exactly after its text is
                // generated.
                IdentityOptions savedIdentity = column.IdentityOptions;
                // A copy is taken because Constraints is cleared next, and the saved list is the
                // only record of what was there.
                var savedConstraints = column.Constraints.ToList();
                column.DefaultConstraint = null;
                column.IdentityOptions = null;
                column.Constraints.Clear();
                // Only NULL and NOT NULL constraints stay. For example, "Qty int NOT NULL CHECK
                // (Qty > 0) DEFAULT 0" generates as "Qty int NOT NULL".
                foreach (NullableConstraintDefinition n in savedConstraints.OfType<NullableConstraintDefinition>())
                    column.Constraints.Add(n);
                string text = Normalizer.GenerateCanonical(column);
                column.DefaultConstraint = savedDefault;
                column.IdentityOptions = savedIdentity;
                // The full constraint list goes back in its original order.
                column.Constraints.Clear();
                foreach (ConstraintDefinition c in savedConstraints)
                    column.Constraints.Add(c);
                return text;
            }

            /// <summary>
            /// This is true only for an explicit NOT NULL. A column with no nullability constraint
            /// counts as nullable here.
            /// </summary>
            static bool IsNotNull(ColumnDefinition column)
                => column.Constraints.OfType<NullableConstraintDefinition>().Any(n => !n.Nullable);

            /// <summary>
            /// Target-only parts are dropped and source-only or changed parts are added. Drops of
            /// defaults, constraints and indexes go in DropTableParts, which runs earlier, and
            /// foreign keys go in their own phases. Everything else is collected in order and
            /// written under one PRINT in the Tables phase.
            /// </summary>
            void AlterTable(SchemaObject source, SchemaObject target) {
                TableShape s = Shape(source), d = Shape(target);
                string table = d.QualifiedName;
                var body = new List<string>();
                // This records how many entries all phases hold now. At the end it shows whether
                // this table added anything anywhere, including warnings and reviews.
                int baseCount = _phases.Sum(p => p.Count);

                var sourceColumns = Index(s.Columns, c => c.Name);
                var targetColumns = Index(d.Columns, c => c.Name);
                // This set holds names of columns that are dropped, re-added or altered. Defaults,
                // constraints and indexes over them are rebuilt, because SQL Server won't drop or
                // alter a column that a constraint or index still depends on.
                var droppedColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var drops = new List<string>();
                var alters = new List<string>();
                var adds = new List<string>();
                var defaults = new List<ColumnPart>();

                foreach (ColumnPart column in d.Columns.Where(c => !sourceColumns.ContainsKey(c.Name))) {
                    droppedColumns.Add(column.Name);
                    // A column's default is dropped first, in an earlier phase, since a column
                    // with a bound default can't be dropped.
                    if (column.Faithful.DefaultConstraint != null)
                        DropDefault(DropTableParts, table, column);
                    Warn(Tables, "Column " + table + "." + Q(column.Name) + " is dropped, with its data.");
                    drops.Add("ALTER TABLE " + table + " DROP COLUMN " + Q(column.Name));
                }
                foreach (ColumnPart column in s.Columns) {
                    if (!targetColumns.TryGetValue(column.Name, out ColumnPart had)) {
                        // The warning is written only when nothing can fill existing rows: NOT
                        // NULL, with no default, no identity and no computed expression.
                        if (IsNotNull(column.Faithful) && column.Faithful.DefaultConstraint == null
                            && column.Faithful.IdentityOptions == null && !column.IsComputed)
                            Warn(Tables, "Column " + table + "." + Q(column.Name) + " is added NOT NULL with no default: this fails if the table has rows.");
                        DefaultConstraintDefinition defaults_ = column.Faithful.DefaultConstraint;
                        // A system-named default loses its name, so the server names it when the
                        // column is added.
                        if (defaults_ != null && Normalizer.IsSystemName(defaults_.ConstraintIdentifier?.Value))
                            defaults_.ConstraintIdentifier = null;
                        adds.Add(ToTarget("ALTER TABLE " + table + " ADD " + Normalizer.GenerateCanonical(column.Faithful)));
                        continue;
                    }
                    // CompareText leaves the default out, so a change in the default alone skips
                    // this block and is handled below.
                    if (!Same(column.CompareText, had.CompareText)) {
                        if (column.IsComputed || had.IsComputed) {
                            // A computed column can't be altered: drop it (its default first) and add it again.
                            droppedColumns.Add(had.Name);
                            if (had.Faithful.DefaultConstraint != null)
                                DropDefault(DropTableParts, table, had);
                            drops.Add("ALTER TABLE " + table + " DROP COLUMN " + Q(had.Name));
                            adds.Add(ToTarget("ALTER TABLE " + table + " ADD " + Normalizer.GenerateCanonical(column.Faithful)));
                            // No warning is written when the target column was computed too, since
                            // its values come from its expression.
                            if (!had.IsComputed)
                                Warn(Tables, "Column " + table + "." + Q(column.Name) + " becomes computed: it is dropped and added again, and its data is lost.");
                            continue;
                        }
                        // An identity difference is only reviewed. Checking carries on, so a type
                        // or nullability change in the same column still gets its ALTER COLUMN.
                        if (!Same(column.IdentityText, had.IdentityText))
                            Review(Tables, "Column " + table + "." + Q(column.Name) + " differs in IDENTITY, which ALTER COLUMN can't change; the table needs rebuilding.",
                                   Normalizer.GenerateCanonical(column.Faithful));
                        // Only the type and nullability text is compared, and only a difference
                        // there writes an ALTER COLUMN. A column that differs in some other way
                        // gets no statement here.
                        string text = AlterColumnText(column.Compared);
                        if (!Same(text, AlterColumnText(had.Compared))) {
                            droppedColumns.Add(had.Name);
                            if (IsNotNull(column.Faithful) && !IsNotNull(had.Faithful))
                                Warn(Tables, "Column " + table + "." + Q(column.Name) + " becomes NOT NULL: this fails if any row holds a NULL in it.");
                            // The altered column is marked so that defaults, constraints and
                            // indexes over it are dropped before the ALTER and added back after
                            // it.
                            alters.Add(ToTarget("ALTER TABLE " + table + " ALTER COLUMN " + AlterColumnText(column.Faithful)));
                        }
                    }
                    // A default is swapped when it differs, or when its column was dropped or
                    // altered. For example, DEFAULT (0) in the target and DEFAULT (1) in the
                    // source give a drop in DropTableParts and a queued ADD ... DEFAULT (1) FOR
                    // the column. A default that only the target has is just dropped.
                    if (!Same(column.DefaultCompareText, had.DefaultCompareText) || droppedColumns.Contains(had.Name)) {
                        if (had.Faithful.DefaultConstraint != null)
                            DropDefault(DropTableParts, table, had);
                        if (column.Faithful.DefaultConstraint != null)
                            defaults.Add(column);
                    }
                }

                if (!_compare.IgnoreColumnOrder) {
                    List<string> sourceOrder = s.Columns.Select(c => c.Name).Where(targetColumns.ContainsKey).ToList();
                    List<string> targetOrder = d.Columns.Select(c => c.Name).Where(sourceColumns.ContainsKey).ToList();
                    // After the first source column that the target lacks, no later source column
                    // may exist in the target. Source (A, New, B) against target (A, B) gives
                    // false and a review. Source (A, B, New) gives true.
                    bool newOnEnd = !s.Columns.SkipWhile(c => targetColumns.ContainsKey(c.Name)).Any(c => targetColumns.ContainsKey(c.Name));
                    if (!sourceOrder.SequenceEqual(targetOrder, StringComparer.OrdinalIgnoreCase) || !newOnEnd)
                        Review(Tables, table + "'s column order differs (new columns go on the end). Matching it means rebuilding the table, which isn't scripted.");
                }

                var sourceConstraints = Index(s.Constraints, c => c.Key);
                var targetConstraints = Index(d.Constraints, c => c.Key);
                var droppedConstraints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // A target constraint is dropped when the source lacks its key, when its text
                // differs, or when it covers a column dropped or altered above.
                foreach (ConstraintPart c in d.Constraints) {
                    if (sourceConstraints.TryGetValue(c.Key, out ConstraintPart has) && Same(has.CompareText, c.CompareText)
                        && !c.Columns.Overlaps(droppedColumns))
                        continue;
                    droppedConstraints.Add(c.Key);
                    // A changed key on this table means foreign keys on other tables that point
                    // here must be dropped, and ReferencingForeignKeys handles them.
                    if (c.IsKey) _rebuiltKeyTables.Add(TableKey(target));
                    if (c.IsForeignKey) DropForeignKey(target, d, c);
                    else DropConstraint(DropTableParts, table, c);
                }
                var constraintAdds = new List<string>();
                foreach (ConstraintPart c in s.Constraints) {
                    // A source constraint is added when the target lacks it, or when the target's
                    // copy was dropped above.
                    if (!targetConstraints.ContainsKey(c.Key) || droppedConstraints.Contains(c.Key)) {
                        if (c.IsForeignKey) AddForeignKey(source, s, c);
                        else constraintAdds.Add(AddConstraint(table, c));
                    }
                }

                var indexAdds = new List<string>();
                if (s.HasIndexes) {
                    Dictionary<string, IndexPart> sourceIndexes = Index(s.Indexes, i => i.Key), targetIndexes = Index(d.Indexes, i => i.Key);
                    var droppedIndexes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Target indexes follow the same rule as constraints: they are dropped when
                    // missing from the source, different in text, or over a dropped or altered
                    // column.
                    foreach (IndexPart i in d.Indexes) {
                        if (sourceIndexes.TryGetValue(i.Key, out IndexPart has) && Same(has.CompareText, i.CompareText)
                            && !i.Columns.Overlaps(droppedColumns))
                            continue;
                        droppedIndexes.Add(i.Key);
                        if (i.IsUnique) _rebuiltKeyTables.Add(TableKey(target));
                        // An index with IsAlter set is never dropped. A full-text index is dropped
                        // by table alone, since a table has at most one.
                        if (!i.IsAlter) {
                            if (i.IsFullText) _phases[DropTableParts].Add("DROP FULLTEXT INDEX ON " + table);
                            else if (i.Name != null) _phases[DropTableParts].Add("DROP INDEX " + Q(i.Name) + " ON " + table);
                            else Review(DropTableParts, "An unnamed index on " + table + " needs dropping by hand: " + i.CompareText);
                            _hasFullText |= i.IsFullText;
                        }
                    }
                    foreach (IndexPart i in s.Indexes) {
                        if (!targetIndexes.ContainsKey(i.Key) || droppedIndexes.Contains(i.Key)) {
                            indexAdds.Add(ToTarget(IndexCreateText(table, i.Text)));
                            _hasFullText |= i.IsFullText;
                        }
                    }
                }

                // Property drops go straight to DropTableParts. Adds and updates come back and go
                // into the body.
                var props = new List<string>();
                if (s.HasProperties)
                    props.AddRange(PropertyChanges(s.Faithful.Properties, d.Faithful.Properties, DropTableParts));
                // NOCHECK statements only the source has are added; those only the
                // target has are undone by checking and re-trusting the constraint.
                foreach (string line in s.Compared.Disabled.Where(l => !d.Compared.Disabled.Any(o => Same(l, o))))
                    _phases[AddForeignKeys].Add(ToTarget(line));
                // The NOCHECK line is turned back into a re-check. For example, "ALTER TABLE t
                // NOCHECK CONSTRAINT fk" becomes "ALTER TABLE t WITH CHECK CHECK CONSTRAINT fk".
                // It isn't name-mapped because it is already the target's own text.
                foreach (string line in d.Compared.Disabled.Where(l => !s.Compared.Disabled.Any(o => Same(o, l))))
                    _phases[AddForeignKeys].Add(line.Replace(" NOCHECK CONSTRAINT ", " WITH CHECK CHECK CONSTRAINT "));
                // Only tail lines that the source has and the target lacks are written. Lines only
                // the target has are left in place.
                var sourceTail = s.Compared.Tail.Where(l => !d.Compared.Tail.Any(o => Same(l, o))).Select(ToTarget).ToList();

                // Column drops come first, so a computed column that is dropped and re-added
                // doesn't clash with itself. Alters and adds come before constraints, defaults and
                // indexes, because those need the columns to exist with their new types.
                body.AddRange(drops);
                body.AddRange(alters);
                body.AddRange(adds);
                body.AddRange(constraintAdds);
                body.AddRange(defaults.Select(c => AddDefault(table, c)));
                body.AddRange(indexAdds);
                body.AddRange(props);
                body.AddRange(sourceTail);
                // The shell text is the table's own options apart from its parts, and a difference
                // there is only reviewed, with the source's shell attached.
                if (!Same(s.Compared.ShellText(), d.Compared.ShellText()))
                    Review(Tables, table + "'s own options differ (filegroup, compression, memory-optimised, system-versioned…). They aren't scripted.", ToTarget(s.Faithful.ShellText()));

                // When the body is empty but something still differs, the review below is written
                // only if no phase grew at all, so the table doesn't pass silently.
                if (body.Count > 0) {
                    Print(Tables, "Altering", source);
                    _phases[Tables].AddRange(body);
                    return;
                }
                // Nothing at all was scripted for a table that differs: say so.
                if (_phases.Sum(p => p.Count) == baseCount)
                    Review(Tables, table + " differs in a way this script doesn't reach; compare it by hand.");
            }

            /// <summary>
            /// Keys are matched without regard to case. Null keys are skipped, and the first part
            /// with a given key wins, so later duplicates are never compared.
            /// </summary>
            static Dictionary<string, T> Index<T>(IEnumerable<T> parts, Func<T, string> key) {
                var result = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
                foreach (T part in parts) {
                    string k = key(part);
                    if (k != null && !result.ContainsKey(k)) result[k] = part;
                }
                return result;
            }

            /// <summary>
            /// Properties are matched by SortKey. Target-only ones are dropped in dropPhase,
            /// source-only ones are added, and ones whose values differ are updated.
            /// </summary>
            List<string> PropertyChanges(IEnumerable<ExtendedProperty> source, IEnumerable<ExtendedProperty> target, int dropPhase) {
                var changes = new List<string>();
                Dictionary<string, ExtendedProperty> targetByKey = Index(target, p => p.SortKey);
                Dictionary<string, ExtendedProperty> sourceByKey = Index(source, p => p.SortKey);
                foreach (ExtendedProperty property in targetByKey.Values.Where(t => !sourceByKey.ContainsKey(t.SortKey)))
                    _phases[dropPhase].Add(property.ToScript("sp_dropextendedproperty"));
                foreach (ExtendedProperty property in sourceByKey.Values) {
                    if (!targetByKey.TryGetValue(property.SortKey, out ExtendedProperty had)) changes.Add(ToTarget(property.ToScript()));
                    else if (!Same(property.Value, had.Value)) changes.Add(ToTarget(property.ToScript("sp_updateextendedproperty")));
                }
                return changes;
            }

            // Foreign keys on other tables that refer to a dropped table, or to one
            // whose keys are rebuilt, are dropped first; for a rebuilt key they are
            // added back as the source has them.
            void ReferencingForeignKeys() {
                // Nothing is written unless some table was dropped or had its keys rebuilt, which
                // avoids building shapes for every target table.
                if (_rebuiltKeyTables.Count == 0 && _droppedTables.Count == 0) return;
                // Every target table that the options don't exclude is scanned, because a foreign
                // key pointing at a changed table may sit on a table that is otherwise identical.
                foreach (SchemaObject owner in _target.Objects.Values.Where(o => o.Type == SchemaObjectType.Table && !_compare.Excludes(o)).ToList()) {
                    bool ownerDropped = _droppedTables.Contains(TableKey(owner));
                    TableShape shape = Shape(owner);
                    foreach (ConstraintPart fk in shape.Constraints.Where(c => c.IsForeignKey && c.ReferencedTable != null)) {
                        bool rebuilt = _rebuiltKeyTables.Contains(fk.ReferencedTable);
                        if (!rebuilt && !_droppedTables.Contains(fk.ReferencedTable)) continue;
                        DropForeignKey(owner, shape, fk);
                        // When the owning table is dropped too, its key is dropped first and never
                        // added back.
                        if (ownerDropped) continue;
                        // A key that points at a rebuilt table is added back from the source
                        // table's constraint with the same key. A key that points at a dropped
                        // table is only dropped.
                        if (rebuilt && _source.Objects.TryGetValue(owner.Key, out SchemaObject source)) {
                            TableShape s = Shape(source);
                            ConstraintPart again = s.Constraints.FirstOrDefault(c => c.IsForeignKey
                                && string.Equals(c.Key, fk.Key, StringComparison.OrdinalIgnoreCase));
                            if (again != null) AddForeignKey(source, s, again);
                        }
                    }
                }
            }

            // ---- modules ---------------------------------------------------

            sealed class PendingModule
            {
                /// <summary>
                /// Rank sorts functions first, then views, then procedures, then any other type
                /// such as triggers. It is the starting order before dependencies are taken into
                /// account.
                /// </summary>
                public string Name, Text;
                public SchemaObjectType Type;
                public int Rank => Type == SchemaObjectType.Function ? 0 : Type == SchemaObjectType.View ? 1 : Type == SchemaObjectType.Procedure ? 2 : 3;
                public List<string> Batches;
            }

            /// <summary>
            /// The check reads up to four leading words. "CREATE OR ALTER PROCEDURE" gives k = 3
            /// and true, "ALTER VIEW" gives true, and "CREATE INDEX" gives false.
            /// </summary>
            static bool IsModuleHeader(string text) {
                List<string> words = LeadingWords(text, 4);
                if (words.Count < 2 || (words[0] != "CREATE" && words[0] != "ALTER")) return false;
                int k = words.Count >= 3 && words[1] == "OR" && words[2] == "ALTER" ? 3 : 1;
                return k < words.Count && (words[k] == "PROC" || words[k] == "PROCEDURE" || words[k] == "VIEW" || words[k] == "FUNCTION" || words[k] == "TRIGGER");
            }

            /// <summary>
            /// Whitespace and comments are skipped, and up to count tokens are returned
            /// upper-cased. The list is empty when the text can't be tokenized.
            /// </summary>
            static List<string> LeadingWords(string text, int count) {
                var result = new List<string>();
                IList<TSqlParserToken> tokens = Sql.NewParser().GetTokenStream(new System.IO.StringReader(text), out _);
                if (tokens == null) return result;
                foreach (TSqlParserToken t in tokens) {
                    if (t.TokenType == TSqlTokenType.WhiteSpace
                        || t.TokenType == TSqlTokenType.SingleLineComment || t.TokenType == TSqlTokenType.MultilineComment)
                        continue;
                    if (t.TokenType == TSqlTokenType.EndOfFile) break;
                    if (result.Count == count) break;
                    result.Add(t.Text.ToUpperInvariant());
                }
                return result;
            }

            void Module(SchemaObject source, SchemaObject target) {
                var batches = new List<string> {
                    "PRINT N'" + (target == null ? "Creating" : "Altering") + " " + source.Type + " " + Qualified(source).Replace("'", "''") + "'"
                };
                SourceStatement main = source.Statements.FirstOrDefault(s => !s.IsSessionSetting && IsModuleHeader(s.Text));
                SourceStatement targetMain = target?.Statements.FirstOrDefault(s => !s.IsSessionSetting && IsModuleHeader(s.Text));
                // The module counts as changed when the source has a readable header and the
                // target lacks one, or when the two module texts differ under the user's options.
                bool changed = main != null && (targetMain == null || !Same(Normalizer.ModuleText(main.Text, _compare), Normalizer.ModuleText(targetMain.Text, _compare)));
                if (main == null) {
                    Review(Modules, Qualified(source) + " has no CREATE statement this script could read.");
                } else if (changed) {
                    // Only the session settings directly before the header are taken, read
                    // backwards from it until the first statement that isn't a setting.
                    int at = source.Statements.IndexOf(main);
                    List<string> settings = source.Statements.Take(at).Reverse().TakeWhile(s => s.IsSessionSetting).Reverse()
                        .Select(s => s.Text.Trim()).ToList();
                    // The settings are replayed only when one of them turns something OFF. The
                    // script already sets ANSI_NULLS and QUOTED_IDENTIFIER ON at the start, and
                    // they are set ON again after the module.
                    bool portable = settings.Any(s => Regex.IsMatch(s, @"\bOFF\b", RegexOptions.IgnoreCase));
                    if (portable) batches.Add(string.Join("\r\n", settings));
                    // CREATE or ALTER becomes CREATE OR ALTER, so the same batch works whether or
                    // not the target already has the module.
                    batches.Add(ToTarget(CreateOrAlter(main.Text.Trim())));
                    if (portable) batches.Add("SET ANSI_NULLS ON\r\nSET QUOTED_IDENTIFIER ON");
                }
                var extra = source.Statements.Where(s => s != main && !s.IsSessionSetting).ToList();
                // Altering a view drops its indexes: when an existing view changes,
                // its indexes are created again right after it.
                if (source.Type == SchemaObjectType.View && changed && target != null) {
                    foreach (SourceStatement index in extra.Where(s => LeadingWords(s.Text, 1).FirstOrDefault() == "CREATE" && Normalizer.Parse(s.Text) is CreateIndexStatement).ToList()) {
                        batches.Add(ToTarget(index.Text.Trim()));
                        extra.Remove(index);
                    }
                }
                var targetExtra = target?.Statements.Where(s => s != targetMain && !s.IsSessionSetting).ToList() ?? new List<SourceStatement>();
                batches.AddRange(StatementChanges(source, extra, targetExtra, Modules));
                // Only the PRINT is present, so nothing changed and the module is left out, though
                // Add has already counted it.
                if (batches.Count <= 1) return;
                string body = main == null ? "" : Normalizer.ModuleText(main.Text, _compare);   // all that decides the dependency order
                _modules.Add(new PendingModule { Name = source.Name, Type = source.Type, Text = body, Batches = batches });
            }

            /// <summary>
            /// Modules are sorted by rank and name, then each pass takes the first pending module
            /// whose referenced modules have all been written. For example, procedure P1 that calls
            /// P2 waits, and P2 goes first.
            /// </summary>
            IEnumerable<string> OrderedModules() {
                List<PendingModule> pending = _modules.OrderBy(m => m.Rank).ThenBy(m => m.Name, StringComparer.OrdinalIgnoreCase).ToList();
                // What a module's text names, resolved only to the modules in hand.
                var uses = pending.ToDictionary(m => m, m => pending.Where(o => o != m && NameIn(o.Name, m.Text)).ToList());
                var done = new HashSet<PendingModule>();
                while (pending.Count > 0) {
                    PendingModule next = pending.FirstOrDefault(m => uses[m].All(done.Contains)) ?? pending[0];   // in a cycle, the first one goes
                    pending.Remove(next);
                    done.Add(next);
                    foreach (string batch in next.Batches) yield return batch;
                }
            }

            static bool NameIn(string name, string text)
                => !string.IsNullOrEmpty(text) && Regex.IsMatch(text, @"(?<![\w@#$])\[?" + Regex.Escape(name) + @"\]?(?![\w@#$])", RegexOptions.IgnoreCase);

            // ---- trigger, index, permission and property bodies -------------

            void Statements(SchemaObject source, SchemaObject target, int phase) {
                // With no source, every target statement is target-only and is undone, and the
                // output is headed by an "Undoing" PRINT.
                var a = source == null ? new List<SourceStatement>() : source.Statements.Where(s => !s.IsSessionSetting).ToList();
                var b = target == null ? new List<SourceStatement>() : target.Statements.Where(s => !s.IsSessionSetting).ToList();
                List<string> batches = StatementChanges(source ?? target, a, b, phase);
                if (batches.Count > 0 && source == null) Print(phase, "Undoing", target);
                _phases[phase].AddRange(batches);
            }

            List<string> StatementChanges(SchemaObject owner, List<SourceStatement> source, List<SourceStatement> target, int phase) {
                // Each statement is normalized alone, inside a throwaway object with the owner's
                // type, schema and name, so it is compared under the user's options just as whole
                // objects are.
                string Normal(SourceStatement st) => Normalizer.Normalize(new SchemaObject(owner.Type, owner.Schema, owner.Name) { Statements = { st } }, _compare);
                var batches = new List<string>();
                var sourceProperties = new List<ExtendedProperty>();
                var targetProperties = new List<ExtendedProperty>();
                var sourceRest = new List<(SourceStatement st, string normal)>();
                var targetRest = new List<(SourceStatement st, string normal, TSqlStatement parsed)>();
                foreach (SourceStatement st in source) {
                    // A statement is parsed only when it is marked Parsed. Extended properties are
                    // split off so they can be compared by key, not by text.
                    if (ExtendedProperty.TryParse(st.Parsed ? Normalizer.Parse(st.Text) : null, out ExtendedProperty p)) sourceProperties.Add(p);
                    else sourceRest.Add((st, Normal(st)));
                }
                foreach (SourceStatement st in target) {
                    TSqlStatement parsed = st.Parsed ? Normalizer.Parse(st.Text) : null;
                    if (ExtendedProperty.TryParse(parsed, out ExtendedProperty p)) targetProperties.Add(p);
                    else targetRest.Add((st, Normal(st), parsed));
                }

                bool blocked = false;
                foreach ((SourceStatement st, string normal) in sourceRest) {
                    if (targetRest.Any(o => Same(normal, o.normal))) continue;
                    // A source CREATE that differs can't be run over an existing object of this
                    // kind, so it is reviewed instead. Setting blocked also keeps the target's
                    // CREATE from being undone.
                    if (LeadingWords(st.Text, 1).FirstOrDefault() == "CREATE" && target.Count > 0) {
                        // A CREATE that differs from what the target has can't be run
                        // over it: it is handed to a human with the source's definition.
                        Review(phase, owner.Type + " " + Qualified(owner) + " differs, and it can't be altered in place: drop and re-create it (and what depends on it) by hand. The source's definition:",
                               ToTarget(st.Text));
                        blocked = true;
                        continue;
                    }
                    batches.Add(ToTarget(st.Text.Trim()));
                }
                foreach ((SourceStatement st, string normal, TSqlStatement parsed) in targetRest) {
                    if (sourceRest.Any(o => Same(o.normal, normal))) continue;
                    // While blocked, the target's own CREATE is the object under review, so it is
                    // neither undone nor reported a second time.
                    if (blocked && LeadingWords(st.Text, 1).FirstOrDefault() == "CREATE") continue;
                    // The parsed statement may be null, and then Undo finds no case and the
                    // statement is reviewed instead.
                    string undo = Undo(parsed);
                    if (undo != null) batches.Add(undo);
                    else
                        Review(phase, owner.Type + " " + Qualified(owner) + ": a statement only on the target isn't undone: " + FirstLine(st.Text));
                }
                // Properties are compared unless the options ignore them. For a new object with no
                // target statements, they are always scripted.
                if (!_compare.IgnoreExtendedProperties || target.Count == 0)
                    batches.AddRange(PropertyChanges(sourceProperties, targetProperties, phase));
                return batches;
            }

            /// <summary>
            /// Only the first line is kept, cut to 120 characters with an ellipsis added.
            /// </summary>
            static string FirstLine(string text) {
                string line = text.Trim().Split('\n')[0].Trim();
                return line.Length <= 120 ? line : line.Substring(0, 120) + "…";
            }

            /// <summary>
            /// GRANT and DENY become a REVOKE of the same permissions, principals and AS clause,
            /// with GRANT's WITH GRANT OPTION becoming CASCADE. An added role member is dropped,
            /// and a disabled trigger is enabled by switching the parsed statement's enforcement
            /// flag.
            /// </summary>
            static string Undo(TSqlStatement statement) {
                switch (statement) {
                    case GrantStatement grant: {
                        var revoke = new RevokeStatement { SecurityTargetObject = grant.SecurityTargetObject, CascadeOption = grant.WithGrantOption, AsClause = grant.AsClause };
                        foreach (Permission permission in grant.Permissions) revoke.Permissions.Add(permission);
                        foreach (SecurityPrincipal principal in grant.Principals) revoke.Principals.Add(principal);
                        return Normalizer.Generate(revoke);
                    }
                    case DenyStatement deny: {
                        var revoke = new RevokeStatement { SecurityTargetObject = deny.SecurityTargetObject, CascadeOption = deny.CascadeOption, AsClause = deny.AsClause };
                        foreach (Permission permission in deny.Permissions) revoke.Permissions.Add(permission);
                        foreach (SecurityPrincipal principal in deny.Principals) revoke.Principals.Add(principal);
                        return Normalizer.Generate(revoke);
                    }
                    case AlterRoleStatement role when role.Action is AddMemberAlterRoleAction added:
                        return Normalizer.Generate(new AlterRoleStatement { Name = role.Name, Action = new DropMemberAlterRoleAction { Member = added.Member } });
                    case EnableDisableTriggerStatement trigger when trigger.TriggerEnforcement == TriggerEnforcement.Disable:
                        trigger.TriggerEnforcement = TriggerEnforcement.Enable;
                        return Normalizer.Generate(trigger);
                    case AlterTableTriggerModificationStatement alter when alter.TriggerEnforcement == TriggerEnforcement.Disable:
                        alter.TriggerEnforcement = TriggerEnforcement.Enable;
                        return Normalizer.Generate(alter);
                }
                return null;     // no way to undo this: say so
            }

            // ---- output ----------------------------------------------------

            public ChangeScript Finish() {
                // Foreign keys that point at dropped or rebuilt tables go first, since they add to
                // the foreign-key phases. Ordered modules then join the Modules phase, and the
                // phases are flattened in index order.
                ReferencingForeignKeys();
                _phases[Modules].AddRange(OrderedModules());
                var statements = _phases.SelectMany(p => p).ToList();

                var sb = new StringBuilder();
                // Every statement becomes its own batch, followed by GO.
                void Batch(string text) => sb.Append("\r\n").Append(text.TrimEnd()).Append("\r\nGO\r\n");
                string sourceName = _sourceIsLeft ? _options.LeftName : _options.RightName;
                string targetName = _sourceIsLeft ? _options.RightName : _options.LeftName;
                sb.Append("/*\r\n");
                // The header states the run's local time, the direction, the counts, the warnings,
                // the objects not dropped, and notes about full-text and SQLCMD use.
                sb.Append("    Change script from EvraTor Schema Compare, ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm")).Append("\r\n\r\n");
                sb.Append("    Makes the target like the source. Run it against the target database.\r\n");
                sb.Append("    Source: ").Append(sourceName).Append("\r\n");
                sb.Append("    Target: ").Append(targetName).Append("\r\n\r\n");
                sb.Append("    " + _result.Created + " to create, " + _result.Altered + " to change, " + _result.Dropped + " to drop.\r\n");
                if (_result.Warnings.Count > 0) {
                    sb.Append("\r\n    " + _result.Warnings.Count + " warning" + (_result.Warnings.Count == 1 ? "" : "s")
                        + " (each is also a -- WARNING or -- REVIEW comment where it applies):\r\n");
                    foreach (string warning in _result.Warnings) sb.Append("      - ").Append(warning.Replace("*/", "* /")).Append("\r\n");
                }
                if (_result.NotDropped.Count > 0) {
                    sb.Append("\r\n    Only on the target, and not dropped (tick \"Drop objects only on the target\" to drop them):\r\n");
                    // At most 50 objects are listed. For example, 73 gives 50 lines and then "…
                    // and 23 more".
                    foreach (string line in _result.NotDropped.Take(50)) sb.Append("      - ").Append(line.Replace("*/", "* /")).Append("\r\n");
                    if (_result.NotDropped.Count > 50)
                        sb.Append("      … and " + (_result.NotDropped.Count - 50) + " more\r\n");
                }
                if (_options.UseTransaction && _hasFullText)
                    sb.Append("\r\n    Full-text index changes can't run inside a transaction: move them out, or untick \"Wrap in a transaction\".\r\n");
                // The pattern finds SQLCMD-style references, $( then a name starting with a letter
                // or underscore, then ).
                if (Regex.IsMatch(string.Join("\n", statements), @"\$\([A-Za-z_][\w]*\)"))
                    sb.Append("\r\n    It uses SQLCMD variables, $(Name): run it in SQLCMD mode, or map them under Equivalent names.\r\n");
                sb.Append("*/\r\n");

                // With no statements, the header is written with a note that there is nothing to
                // change, and no SET or transaction batches follow.
                if (statements.Count == 0) {
                    sb.Append("\r\n-- Nothing to change.\r\n");
                    _result.Text = sb.ToString();
                    return _result;
                }

                Batch("SET NUMERIC_ROUNDABORT OFF");
                Batch("SET ANSI_PADDING, ANSI_WARNINGS, CONCAT_NULL_YIELDS_NULL, ARITHABORT, QUOTED_IDENTIFIER, ANSI_NULLS ON");
                if (_options.UseTransaction) {
                    // XACT_ABORT ON makes a run-time error roll back the whole transaction, not
                    // just the failing statement.
                    Batch("SET XACT_ABORT ON");
                    Batch("BEGIN TRANSACTION");
                }
                foreach (string statement in statements) {
                    // A comment block (lines that all start with --, or a -- REVIEW)
                    // is written as it is, not as a batch.
                    if (statement.Split('\n').All(l => l.TrimStart().StartsWith("--", StringComparison.Ordinal)) ||
                        statement.TrimStart().StartsWith("-- REVIEW", StringComparison.Ordinal)) {
                        // A comment block is written without GO, so it is neither a batch nor
                        // followed by an error check.
                        sb.Append("\r\n").Append(statement.TrimEnd()).Append("\r\n");
                        continue;
                    }
                    Batch(statement);
                    // After each batch except a PRINT, an error turns NOEXEC on. The remaining
                    // batches are then compiled but not run.
                    if (_options.UseTransaction && !statement.StartsWith("PRINT ", StringComparison.Ordinal))
                        Batch("IF @@ERROR <> 0 SET NOEXEC ON");
                }
                if (_options.UseTransaction) {
                    Batch("COMMIT TRANSACTION");
                    Batch("IF @@ERROR <> 0 SET NOEXEC ON");
                    // When NOEXEC is on, the assignment isn't executed but SET NOEXEC OFF still
                    // takes effect. @Succeeded stays NULL and the ELSE branch rolls back. On
                    // success, @Succeeded is 1 and the success message prints.
                    Batch("DECLARE @Succeeded bit\r\nSET @Succeeded = 1\r\nSET NOEXEC OFF\r\nIF @Succeeded = 1 PRINT N'The changes were applied.'\r\n"
                        + "ELSE\r\nBEGIN\r\n    IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION\r\n    PRINT N'The changes failed and were rolled back.'\r\nEND");
                }
                _result.Text = sb.ToString();
                return _result;
            }
        }

        /// <summary>
        /// A batch's body as it would be typed: "CREATE PROCEDURE" or "ALTER PROCEDURE" to
        /// "CREATE OR ALTER", so the (new) definition can be run over an existing object.
        /// Leading comments and whitespace are left as they were. A body that
        /// already says "CREATE OR ALTER" is returned as it is.
        /// </summary>
        internal static string CreateOrAlter(string text) {
            // The first and second tokens that aren't whitespace or comments are found. The second
            // is needed to tell CREATE OR ALTER from a bare CREATE.
            IList<TSqlParserToken> tokens = Sql.NewParser().GetTokenStream(new System.IO.StringReader(text), out _);
            if (tokens == null) return text;
            int first = -1, second = -1;
            for (int k = 0; k < tokens.Count; k++) {
                TSqlTokenType type = tokens[k].TokenType;
                if (type == TSqlTokenType.WhiteSpace || type == TSqlTokenType.SingleLineComment || type == TSqlTokenType.MultilineComment)
                    continue;
                if (first < 0) first = k;
                else { second = k; break; }
            }
            // When the text has no such token, for example blank or only comments, it is returned
            // unchanged.
            if (first < 0) return text;
            TSqlParserToken create = tokens[first];
            // Only the first token that isn't whitespace or a comment is replaced. Text before it
            // is copied unchanged, so leading comments keep their place.
            // CREATE and ALTER both become CREATE OR ALTER; CREATE OR ALTER is left as it is.
            if ((create.TokenType == TSqlTokenType.Create && (second < 0 || tokens[second].TokenType != TSqlTokenType.Or))
                || create.TokenType == TSqlTokenType.Alter)
                return text.Substring(0, create.Offset) + "CREATE OR ALTER" + text.Substring(create.Offset + create.Text.Length);
            // Any other first token is left alone, and so is a CREATE that is followed by OR.
            return text;
        }
    }
}
