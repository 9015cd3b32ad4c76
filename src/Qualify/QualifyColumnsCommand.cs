/*
 * Registers a menu command that prefixes column references in the active SQL document with their
 * table, either in the selection or in the whole document. Column metadata comes from a
 * ColumnLookupContext combined with the tables LocalTableScanner finds in the full document text.
 * ColumnQualifier.Qualify returns the rewritten SQL plus counts. A changed result is written back
 * inside one DTE undo context and summarized on the status bar. Exceptions are logged and shown in
 * a message box. SetStatusBarText is also used by the star-expansion filter.
 */
namespace EvraTor.Qualify
{
    using System;
    using System.ComponentModel.Design;
    using System.Threading.Tasks;
    using EnvDTE;
    using EnvDTE80;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Shell.Interop;
    using EvraTor.Diagnostics;
    using EvraTor.IntelliSense;

    /// <summary>
    /// Qualify Columns. Prefixes each column in the selection (or the whole
    /// query) with the single table it belongs to, adding aliases where needed. One
    /// undoable edit; the result is reported on the status bar.
    /// </summary>
    internal sealed class QualifyColumnsCommand
    {
        /// <summary>
        /// Combined with FormatCommand.CommandSet, this forms the CommandID that Execute is
        /// registered under.
        /// </summary>
        public const int QualifyColumnsCommandId = 560;
        private const string Title = "Qualify Columns";
        private readonly AsyncPackage _package;

        private QualifyColumnsCommand(AsyncPackage package, OleMenuCommandService commandService)
        {
            _package = package;
            commandService.AddCommand(new MenuCommand(Execute,
                new CommandID(FormatCommand.CommandSet, QualifyColumnsCommandId)));
        }

        public static async Task InitializeAsync(AsyncPackage package)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            var commandService = await package.GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService;
            if (commandService == null)
                return;
            new QualifyColumnsCommand(package, commandService);
        }

        private void Execute(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            try
            {
                var dte = Package.GetGlobalService(typeof(DTE)) as DTE2;
                var doc = dte?.ActiveDocument?.Object("TextDocument") as TextDocument;
                if (doc == null)
                {
                    SetStatusBarText($"{Title}: no active query window.");
                    return;
                }

                // When no lookup context can be built, TryCreate returns null and its reason is
                // shown on the status bar.
                var context = ColumnLookupContext.TryCreate(out string reason);
                if (context == null)
                {
                    SetStatusBarText($"{Title}: {reason}");
                    return;
                }

                var selection = doc.Selection;
                bool haveSelection = !selection.IsEmpty;
                var editPoint = doc.StartPoint.CreateEditPoint();
                // The whole document is read even when there is a selection, because a selection
                // can refer to tables declared outside it.
                string documentText = editPoint.GetText(doc.EndPoint);
                string text = haveSelection ? selection.Text : documentText;
                // Empty or whitespace-only input ends the command silently, with no status
                // message.
                if (string.IsNullOrWhiteSpace(text))
                    return;

                var localTables = LocalTableScanner.Scan(documentText);
                var result = ColumnQualifier.Qualify(
                    text, name => context.Lookup(name, localTables));

                if (!result.Success)
                {
                    SetStatusBarText($"{Title}: {result.ErrorMessage}.");
                    return;
                }

                // When nothing changed, no edit is made and no undo entry is opened, but the
                // summary is still shown.
                if (result.Sql != text)
                {
                    dte.UndoContext.Open("Qualify Columns (EvraTor)", false);
                    try
                    {
                        if (haveSelection)
                        {
                            // The selection is deleted and the new text is inserted in its place,
                            // so only the selected range changes.
                            selection.Delete(1);
                            selection.Insert(result.Sql, 1);
                        }
                        else
                        {
                            // The edit point sits at the document start, so replacing up to
                            // EndPoint swaps the entire text.
                            editPoint.ReplaceText(doc.EndPoint, result.Sql, 0);
                        }
                        dte.UndoContext.Close();
                    }
                    catch
                    {
                        // The undo context is aborted and the exception rethrown, so the outer
                        // catch logs it and shows the message box.
                        dte.UndoContext.SetAborted();
                        throw;
                    }
                }

                SetStatusBarText(Summary(result));
            }
            catch (Exception ex)
            {
                EvraTorLog.Error("QualifyColumns", "Qualify Columns failed", ex);
                Microsoft.VisualStudio.Shell.VsShellUtilities.ShowMessageBox(
                    _package,
                    ex.Message,
                    $"{Title} - Error",
                    OLEMSGICON.OLEMSGICON_INFO,
                    OLEMSGBUTTON.OLEMSGBUTTON_OK,
                    OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
            }
        }

        /// <summary>
        /// For example, 0 tables aliased, 0 qualified and 3 left gives "nothing changed — 3 columns
        /// could not be matched to exactly one table". Counts of 1, 4 and 2 give "aliased 1 table,
        /// qualified 4 columns." followed by the note about 2 columns left as written.
        /// </summary>
        private static string Summary(ColumnQualifierResult result)
        {
            if (result.TablesAliased == 0 && result.ColumnsQualified == 0)
            {
                if (result.ColumnsLeft != 0)
                    return $"{Title}: nothing changed — " +
                        $"{Plural(result.ColumnsLeft, "column")} could not be matched to exactly one table.";
                return $"{Title}: nothing to change.";
            }

            string outcome =
                $"{Title}: aliased {Plural(result.TablesAliased, "table")}, " +
                $"qualified {Plural(result.ColumnsQualified, "column")}.";
            if (result.ColumnsLeft != 0)
                outcome += $" {Plural(result.ColumnsLeft, "column")} left as written " +
                    "(not found, ambiguous, or from a source with unknown columns).";
            return outcome;
        }

        /// <summary>
        /// Only n == 1 stays singular, so zero reads "0 tables".
        /// </summary>
        private static string Plural(int n, string noun) =>
            n == 1 ? $"1 {noun}" : $"{n} {noun}s";

        /// <summary>Shows text on the IDE status bar.</summary>
        internal static void SetStatusBarText(string text)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // A missing status bar service or a failing SetText is ignored, so a caller's result
            // never depends on status display.
            try
            {
                var statusBar = Package.GetGlobalService(typeof(SVsStatusbar)) as IVsStatusbar;
                statusBar?.SetText(text);
            }
            catch
            {
            }
        }
    }
}
