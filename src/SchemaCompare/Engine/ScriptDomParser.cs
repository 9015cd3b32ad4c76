/*
 * Supplies shared ScriptDom parser and script generator factories, and resolves a user-supplied
 * path into the list of .sql files to compare. SourceLoader.Resolve accepts a single file, a
 * .sqlproj or a directory. A project goes through FromProject, which reads ItemGroup entries to
 * pick included files and drop excluded ones. A directory without exactly one project is scanned
 * recursively. Wildcard items are expanded on disk, and files under a top-level bin or obj folder
 * are skipped. Problems that do not stop loading are reported as warnings on the returned Source.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace EvraTor.SchemaCompare.Engine
{
    public static class Sql
    {
        public const string DefaultSchema = "dbo";

        // One factory keeps the parser/generator version in one place.
        public static TSqlParser NewParser()
        {
            // TSql170 grammar, quoted identifiers on.
            return new TSql170Parser(true);
        }

        public static Sql170ScriptGenerator NewGenerator()
        {
            // Uppercase keywords, flat lists, no semicolons. The output only
            // has to be stable, and the generator derives it from the tree.
            return new Sql170ScriptGenerator(new SqlScriptGeneratorOptions
            {
                KeywordCasing = KeywordCasing.Uppercase,
                IncludeSemicolons = false,
                AlignClauseBodies = false,
                AlignColumnDefinitionFields = false,
                MultilineSelectElementsList = false,
                MultilineWherePredicatesList = false,
                MultilineViewColumnsList = false,
                MultilineInsertTargetsList = false,
                MultilineInsertSourcesList = false,
                AsKeywordOnOwnLine = false,
                NewLineBeforeFromClause = false,
                NewLineBeforeWhereClause = false,
                NewLineBeforeOpenParenthesisInMultilineList = false,
                NewLineBeforeCloseParenthesisInMultilineList = false,
                IndentationSize = 4
            });
        }
    }

    public static class SourceLoader
    {
        /// <summary>
        /// Result of resolving a path: the root that relative paths are measured from, the detected
        /// source kind, the files to read and any non-fatal warnings.
        /// </summary>
        public sealed class Source
        {
            public string RootPath { get; set; }
            public SourceKind Kind { get; set; }
            public List<string> Files { get; set; } = new List<string>();
            public List<string> Warnings { get; set; } = new List<string>();
        }

        /// <summary>
        /// If any of these folders sits directly under a scanned directory, it is marked
        /// SourceKind.Folder; otherwise it becomes SourceKind.DatabaseExplorer.
        /// </summary>
        private static readonly string[] ExportFolders = {
            "Tables", "Views", "Stored Procedures", "Functions", "Table Types",
            "User-Defined Types", "Sequences", "Synonyms", "Schemas", "Database Triggers" };

        public static Source Resolve(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("No path given.");
            // Surrounding whitespace and double quotes are stripped before the path is made
            // absolute, so a quoted pasted path resolves like the bare one.
            path = Path.GetFullPath(path.Trim().Trim('"'));

            if (File.Exists(path))
            {
                if (path.EndsWith(".sqlproj", StringComparison.OrdinalIgnoreCase)) return FromProject(path);
                // Any other existing file becomes a one-file source rooted at its own folder,
                // whatever its extension.
                return new Source { RootPath = Path.GetDirectoryName(path), Kind = SourceKind.Folder, Files = { path } };
            }
            if (!Directory.Exists(path)) throw new DirectoryNotFoundException("'" + path + "' does not exist.");

            // Only the top level is searched for projects, and each name is rechecked to end in
            // .sqlproj, ignoring case.
            var projects = Directory.GetFiles(path, "*.sqlproj", SearchOption.TopDirectoryOnly)
                .Where(p => p.EndsWith(".sqlproj", StringComparison.OrdinalIgnoreCase)).ToArray();
            // Exactly one project is read as that project; zero or several fall back to every .sql
            // file below the directory.
            if (projects.Length == 1) return FromProject(projects[0]);

            var src = new Source
            {
                RootPath = path,
                Kind = ExportFolders.Any(f => Directory.Exists(Path.Combine(path, f))) ? SourceKind.Folder : SourceKind.DatabaseExplorer,
                Files = AllSqlFiles(path)
            };
            if (projects.Length > 1)
                src.Warnings.Add(string.Format(
                    "{0} .sqlproj files in '{1}'; reading every .sql file. Choose the .sqlproj itself to read just one project.", projects.Length, path));
            return src;
        }

        // Build items define what to compare; if there are none at all
        // (SDK-style projects with implicit globbing, or a truncated file),
        // the directory is the more honest interpretation.
        private static Source FromProject(string projectPath)
        {
            var root = Path.GetDirectoryName(projectPath);
            var src = new Source { RootPath = root, Kind = SourceKind.DatabaseProject };
            XDocument doc;
            // An unreadable or malformed project file falls back to every .sql file under its
            // folder with a warning, instead of throwing.
            try { doc = XDocument.Load(projectPath); }
            catch (Exception ex)
            {
                src.Warnings.Add("Could not read " + Path.GetFileName(projectPath) + " (" + ex.Message + "); reading every .sql file.");
                src.Files = AllSqlFiles(root);
                return src;
            }

            // Items are matched by local name under any ItemGroup, so project files with or
            // without an XML namespace both work.
            var items = doc.Descendants().Where(e => e.Parent != null && e.Parent.Name.LocalName == "ItemGroup").ToList();

            // Takes each item's Include attribute, or Remove when Include is absent, and resolves
            // it against the project folder with forward slashes turned into backslashes.
            IEnumerable<string> ItemPaths(params string[] names)
            {
                return items.Where(e => names.Contains(e.Name.LocalName))
                    .Select(e => (string)e.Attribute("Include") ?? (string)e.Attribute("Remove"))
                    .Where(p => !string.IsNullOrEmpty(p))
                    .Select(p => Path.GetFullPath(Path.Combine(root, p.Replace('/', '\\'))));
            }

            // Files listed as None, PreDeploy, PostDeploy or Content, and those
            // removed from Build, are not compared.
            var excluded = new HashSet<string>(ItemPaths("None", "PreDeploy", "PostDeploy", "Content"), StringComparer.OrdinalIgnoreCase);
            // Build Remove entries exclude a file even when it is also a Build Include or turns up
            // in the folder scan, because exclusions are applied last.
            foreach (var r in items.Where(e => e.Name.LocalName == "Build" && e.Attribute("Remove") != null))
                excluded.Add(Path.GetFullPath(Path.Combine(root, ((string)r.Attribute("Remove")).Replace('/', '\\'))));
            // A wildcard pattern stands for the files it matches on disk.
            foreach (var pattern in excluded.Where(p => p.Contains("*")).ToList())
                excluded.UnionWith(ExpandWildcard(pattern));

            // A project counts as SDK-style when its root element has an Sdk attribute or an Sdk
            // child element.
            var isSdk = doc.Root?.Attribute("Sdk") != null || (doc.Root != null && doc.Root.Elements().Any(e => e.Name.LocalName == "Sdk"));
            var includes = items.Where(e => e.Name.LocalName == "Build" && e.Attribute("Include") != null)
                .Select(e => Path.GetFullPath(Path.Combine(root, ((string)e.Attribute("Include")).Replace('/', '\\')))).ToList();

            List<string> files;
            // SDK projects and projects without Build Include items both read every .sql file
            // under the folder, but only the second case warns; exclusions still apply afterwards.
            if (isSdk || includes.Count == 0)
            {
                files = AllSqlFiles(root);
                if (!isSdk) src.Warnings.Add(Path.GetFileName(projectPath) + " lists no Build items; reading every .sql file in its folder.");
            }
            else
            {
                files = new List<string>();
                foreach (var inc in includes)
                {
                    // Explicit includes keep project order; wildcards expand on disk, and a listed
                    // file that does not exist is reported and skipped.
                    if (inc.Contains("*")) files.AddRange(ExpandWildcard(inc));
                    else if (File.Exists(inc)) files.Add(inc);
                    else src.Warnings.Add("Build item not found: " + MakeRelative(root, inc));
                }
            }
            // Exclusions match full paths ignoring case, and a duplicate keeps the position of its
            // first occurrence.
            src.Files = files.Where(f => !excluded.Contains(f)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            return src;
        }

        private static IEnumerable<string> ExpandWildcard(string pattern)
        {
            // Wildcards resolve to the directory part before the '*', searched recursively when
            // the pattern uses "**", for files matching the pattern's last part ("*.sql", "Seed*.sql").
            var star = pattern.IndexOf('*');
            // For C:\p\**\*.sql the text before the first star is C:\p\, giving directory C:\p and
            // file pattern *.sql; for C:\p\Seed*.sql it is C:\p\Seed, giving directory C:\p and
            // pattern Seed*.sql.
            var dir = Path.GetDirectoryName(pattern.Substring(0, star + 1).TrimEnd('*')) ?? "";
            // A missing base directory yields no files and no warning.
            if (!Directory.Exists(dir)) return Enumerable.Empty<string>();
            // A "**" anywhere in the pattern makes the search recursive; results are then limited
            // to .sql names outside bin or obj directly under the base directory.
            bool recursive = pattern.Contains("**");
            // bin and obj are build output and are skipped.
            return Directory.GetFiles(dir, Path.GetFileName(pattern), recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .Where(IsSqlFile).Where(f => !InBuildOutput(dir, f));
        }

        public static List<string> AllSqlFiles(string root)
        {
            // A recursive scan that skips build output and is sorted ignoring case, so the same
            // folder yields the same file order each time.
            return Directory.GetFiles(root, "*.sql", SearchOption.AllDirectories)
                .Where(IsSqlFile).Where(f => !InBuildOutput(root, f))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static bool IsSqlFile(string f) { return f.EndsWith(".sql", StringComparison.OrdinalIgnoreCase); }

        private static bool InBuildOutput(string root, string file)
        {
            // Takes the first segment of the path relative to root; for root C:\p,
            // C:\p\bin\Debug\x.sql gives bin and is skipped, while C:\p\src\bin\x.sql gives src
            // and is kept.
            var first = MakeRelative(root, file).Split('\\', '/')[0];
            return first.Equals("bin", StringComparison.OrdinalIgnoreCase) || first.Equals("obj", StringComparison.OrdinalIgnoreCase);
        }

        public static string MakeRelative(string root, string file)
        {
            // The root gets exactly one trailing backslash, so C:\p does not match C:\p2\x.sql; a
            // file outside the root is returned unchanged.
            var r = root.TrimEnd('\\', '/') + "\\";
            return file.StartsWith(r, StringComparison.OrdinalIgnoreCase) ? file.Substring(r.Length) : file;
        }
    }
}
