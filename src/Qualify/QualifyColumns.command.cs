// Qualify Columns
// ---------------
//
// Prefixes every unqualified column of the selection (or of the whole
// document) with the alias of the table it belongs to. Columns are resolved
// from the user's own table cache and from the tables the document itself
// declares, never from a query.

using System;
using System.Linq;
using EvraTor.Cache;
using EvraTor.Diagnostics;
using EvraTor.IntelliSense;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace EvraTor.Qualify
{
    /// <summary>
    /// Command handler: Qualify Columns.
    /// </summary>
    internal sealed class QualifyColumnsCommand
    {
        public const int QualifyColumnsCommandId = 560;
        private const string Title = "Qualify Columns";

        private readonly AsyncPackage _package;

        private QualifyColumnsCommand(AsyncPackage package, OleMenuCommandService commandService)
        {
            _package = package;
            commandService.AddCommand(
                new System.ComponentModel.Design.MenuCommand(Execute, new System.ComponentModel.Design.CommandID(FormatCommand.CommandSet, QualifyColumnsCommandId)));
        }

        public static async System.Threading.Tasks.Task InitializeAsync(AsyncPackage package)
        {
            // Command registration and the service lookup run on the main thread.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            if (await package.GetServiceAsync(typeof(System.ComponentModel.Design.IMenuCommandService)) is OleMenuCommandService commandService)
            {
                // The instance is not stored. It stays reachable through the Execute delegate that
                // the command service holds.
                new QualifyColumnsCommand(package, commandService);
            }
        }

        /// <summary>
        /// Runs on the UI thread. Any exception is logged and shown in a message box, so a failed
        /// run never leaves the command half-reported.
        /// </summary>
        private void Execute(object? sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            try
            {
                var dte = (EnvDTE80.DTE2?)Package.GetGlobalService(typeof(EnvDTE.DTE));
                // A document that is not a text document yields null here and gets the "no active
                // query window" message.
                var doc = dte?.ActiveDocument?.Object("TextDocument") as EnvDTE.TextDocument;
                if (doc == null)
                {
                    SetStatusBarText("Qualify Columns: no active query window.");
                    return;
                }

                if (ColumnLookupContext.TryCreate(out var failure) is not { } context)
                {
                    // The shared resolver names the exact step it stopped at.
                    SetStatusBarText("Qualify Columns: " + failure);
                    return;
                }

                var selection = doc.Selection;
                // A non-empty selection limits the change to that text. Otherwise the whole
                // document is rewritten.
                var usedSelection = !selection.IsEmpty;

                // The whole document, so a table declared anywhere in it can
                // describe its columns.
                var docStart = doc.StartPoint.CreateEditPoint();
                var documentText = docStart.GetText(doc.EndPoint);
                var sql = usedSelection ? selection.Text : documentText;
                // Whitespace-only input returns quietly, with no status message.
                if (string.IsNullOrWhiteSpace(sql))
                    return;

                // Tables are resolved from the cache; tables this document
                // declares itself are covered by the local scan.
                var localTables = LocalTableScanner.Scan(documentText);
                var result = ColumnQualifier.Qualify(
                    sql,
                    table => context.Lookup(table, localTables));

                if (!result.Success)
                {
                    SetStatusBarText("Qualify Columns: " + result.ErrorMessage + ".");
                    return;
                }

                // An unchanged result opens no undo unit and leaves the buffer alone. The summary
                // is still shown.
                if (result.Sql != sql)
                {
                    // Groups the delete and insert (or the single replace) into one undo step
                    // under this name.
                    dte!.UndoContext.Open("Qualify Columns (EvraTor)", false);
                    try
                    {
                        if (usedSelection)
                        {
                            // Leave the same text selected, so running the command
                            // again picks up after the replacement.
                            selection.Delete();
                            selection.Insert(result.Sql);
                        }
                        else
                        {
                            // One replace from start to end covers the whole document in a single
                            // edit.
                            docStart.ReplaceText(doc.EndPoint, result.Sql, 0);
                        }

                        dte.UndoContext.Close();
                    }
                    catch
                    {
                        // Aborting drops the partly applied group. The rethrow reaches the outer
                        // catch, which logs it and shows the message box.
                        dte.UndoContext.SetAborted();
                        throw;
                    }
                }

                SetStatusBarText(Summary(result));
            }
            catch (Exception ex)
            {
                EvraTorLog.Error("QualifyColumns", "Qualify Columns failed", ex);
                VsShellUtilities.ShowMessageBox(_package, ex.Message, Title + " - Error",
                    OLEMSGICON.OLEMSGICON_INFO, OLEMSGBUTTON.OLEMSGBUTTON_OK, OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
            }
        }

        /// <summary>
        /// For example, 0 tables, 0 columns and 2 left gives "nothing changed — 2 columns could not
        /// be matched to exactly one table."
        /// </summary>
        private static string Summary(ColumnQualifierResult result)
        {
            if (result.TablesAliased == 0 && result.ColumnsQualified == 0)
            {
                return result.ColumnsLeft != 0
                    ? $"Qualify Columns: nothing changed — {Plural(result.ColumnsLeft, "column")} could not be matched to exactly one table."
                    : "Qualify Columns: nothing to change.";
            }

            var text = $"Qualify Columns: aliased {Plural(result.TablesAliased, "table")}, qualified {Plural(result.ColumnsQualified, "column")}.";
            return result.ColumnsLeft != 0
                ? $"{text} {Plural(result.ColumnsLeft, "column")} left as written (not found, ambiguous, or from a source with unknown columns)."
                : text;
        }

        /// <summary>
        /// Plural(1, "table") gives "1 table"; Plural(0, "column") gives "0 columns".
        /// </summary>
        private static string Plural(int n, string noun) => n == 1 ? "1 " + noun : $"{n} {noun}s";

        /// <summary>
        /// Shows a transient message in the VS status bar. Silently does
        /// nothing if the status bar service is unavailable (e.g. the
        /// environment is being torn down) — the change itself is already
        /// applied at this point, so a missing status message must never
        /// surface as a command failure.
        /// </summary>
        internal static void SetStatusBarText(string text)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            try
            {
                if (Package.GetGlobalService(typeof(SVsStatusbar)) is IVsStatusbar statusBar)
                    statusBar.SetText(text);
            }
            catch
            {
                // Best-effort: see above.
            }
        }
    }
}
