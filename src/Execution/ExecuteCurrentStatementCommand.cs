/*
 * Registers a menu command that runs the T-SQL statement under the caret in the active query
 * window. InitializeAsync gets the menu command service on the UI thread, and the constructor adds
 * the command, whose handler delegate keeps the instance alive. When the editor selection is
 * empty, the handler turns the caret into a text offset and asks CurrentStatementFinder for the
 * statement span. It then selects that span and invokes Query.Execute, while a non-empty selection
 * is executed unchanged.
 */
using System;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace EvraTor.Execution
{
    internal sealed class ExecuteCurrentStatementCommand
    {
        /// <summary>
        /// Paired with FormatCommand.CommandSet to form the CommandID that Execute is bound to.
        /// </summary>
        public const int ExecuteCurrentStatementCommandId = 640;
        private const string Title = "Execute Current Statement";
        private readonly AsyncPackage _package;

        private ExecuteCurrentStatementCommand(AsyncPackage package, OleMenuCommandService commandService)
        {
            _package = package;
            commandService.AddCommand(new MenuCommand(Execute,
                new CommandID(FormatCommand.CommandSet, ExecuteCurrentStatementCommandId)));
        }

        public static async Task InitializeAsync(AsyncPackage package)
        {
            // The switch comes before the service lookup and the construction, which touch
            // UI-thread objects.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            // If the service is missing or is not an OleMenuCommandService, the command is not
            // registered and no error is raised.
            if (await package.GetServiceAsync(typeof(IMenuCommandService)) is OleMenuCommandService cs)
                new ExecuteCurrentStatementCommand(package, cs);
        }

        private void Execute(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            try
            {
                var dte = (DTE2)Package.GetGlobalService(typeof(DTE));
                if ((dte?.ActiveDocument?.Object("TextDocument") ?? null) is TextDocument doc)
                {
                    TextSelection sel = doc.Selection;
                    if (sel.IsEmpty)
                    {
                        // The full text is read so the caret's line and column can be turned into
                        // an absolute offset in the same coordinates the finder uses.
                        string text = doc.StartPoint.CreateEditPoint().GetText(doc.EndPoint);
                        var starts = FormatSelectionCommand.LineStarts(text);
                        int caret = FormatSelectionCommand.ToOffset(starts, text, sel.ActivePoint.Line,
                                                                    sel.ActivePoint.LineCharOffset);
                        var found = CurrentStatementFinder.Find(text, caret);
                        if (!found.Success)
                        {
                            // On failure nothing is executed, and the reason appears only in the
                            // status bar.
                            FormatSelectionCommand.SetStatusBarText("Execute Current Statement: " + found.ErrorMessage);
                            return;
                        }
                        var (startLine, startCol) = FormatSelectionCommand.ToLineCol(starts, found.Start);
                        var (endLine, endCol) = FormatSelectionCommand.ToLineCol(starts, found.End);
                        // The first move collapses the selection at the statement start. The
                        // second, with extend true, stretches it to the exclusive end so that
                        // exactly the statement is selected.
                        sel.MoveToLineAndOffset(startLine, startCol, false);
                        sel.MoveToLineAndOffset(endLine, endCol, true);
                    }
                    // Runs with whatever selection is now active: either the found statement or
                    // the user's own non-empty selection.
                    dte.ExecuteCommand("Query.Execute", "");
                }
                else
                {
                    FormatSelectionCommand.SetStatusBarText("Execute Current Statement: no active query window.");
                }
            }
            catch (Exception ex)
            {
                // Any exception, including COM errors from the DTE calls, is logged and shown in a
                // modal box rather than escaping the command handler.
                EvraTor.Diagnostics.EvraTorLog.Error("ExecuteCurrentStatement", "Execute Current Statement failed", ex);
                VsShellUtilities.ShowMessageBox(
                    _package,
                    ex.Message,
                    Title + " - Error",
                    OLEMSGICON.OLEMSGICON_CRITICAL,
                    OLEMSGBUTTON.OLEMSGBUTTON_OK,
                    OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
            }
        }
    }
}
