using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using EvraTor.Diagnostics;
using System;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace EvraTor.Align
{
    /// <summary>
    /// "Align On" for the active SQL query window.
    ///
    /// With a selection, the selected lines are aligned; with just a cursor, the
    /// contiguous block of lines around it is. The token chosen in the dialog is
    /// lined up into one column across those lines.
    ///
    /// The alignment itself is done by ColumnAligner; this class only reads and
    /// writes the editor.
    /// </summary>
    internal sealed class AlignOnCommand
    {
        /// <summary>
        /// Must match the command id declared for this command in the package's command table, or
        /// the menu item has no handler.
        /// </summary>
        public const int AlignOnCommandId = 576;

        private const string Title = "Align On";
        private readonly AsyncPackage _package;

        private AlignOnCommand(AsyncPackage package, OleMenuCommandService commandService)
        {
            _package = package;

            commandService.AddCommand(new MenuCommand(
                Execute,
                new CommandID(FormatCommand.CommandSet, AlignOnCommandId)));
        }

        public static async Task InitializeAsync(AsyncPackage package)
        {
            // The command service and menu registration need the UI thread.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            var commandService = await package.GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService;
            if (commandService != null)
            {
                // Not stored; the command service holds the handler delegate, which keeps the
                // instance alive.
                new AlignOnCommand(package, commandService);
            }
        }

        private void Execute(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            try
            {
                var dte80 = (EnvDTE80.DTE2)Package.GetGlobalService(typeof(EnvDTE.DTE));
                var document = dte80?.ActiveDocument?.Object("TextDocument") as EnvDTE.TextDocument;
                if (document == null)
                {
                    SetStatusBarText("Align On: no active query window.");
                    return;
                }

                var selection = document.Selection;

                // A selection that ends at the start of a line (as when whole
                // lines are selected) does not count that empty last line as one
                // of the lines to align. An empty selection (just a cursor) aligns
                // the whole paragraph instead, so "put the cursor here and align"
                // works without first having to select anything.
                int first, last;
                if (selection.IsEmpty)
                {
                    (first, last) = BlockAround(document, selection.ActivePoint.Line);
                }
                else
                {
                    first = selection.TopPoint.Line;
                    last  = selection.BottomPoint.Line;
                    // LineCharOffset is 1-based, so 1 means the selection ends before any
                    // character of that line; selecting lines 3 to 5 by dragging to the start of
                    // line 6 aligns 3 to 5.
                    if (last > first && selection.BottomPoint.LineCharOffset == 1)
                    {
                        last--;
                    }
                }

                // One line has nothing to line up against; this also covers a cursor on a blank or
                // isolated line, which BlockAround returns as a single line.
                if (last <= first)
                {
                    SetStatusBarText("Align On: select two or more lines to align.");
                    return;
                }

                var dialog = new AlignOnWindow();
                if (dialog.ShowDialog() != true || string.IsNullOrEmpty(dialog.Token))
                {
                    return;
                }

                // The range runs from the first column of the first line to the end of the last,
                // so whole lines are passed to the aligner and replaced.
                var startPoint = document.CreateEditPoint();
                startPoint.MoveToLineAndOffset(first, 1);
                var endPoint = document.CreateEditPoint();
                endPoint.MoveToLineAndOffset(last, 1);
                endPoint.EndOfLine();
                string lines = startPoint.GetText(endPoint);

                // Read per run so the aligner pads with the same tab or space style the editor
                // uses.
                var (useTabs, tabSize) = EditorTabSettings();
                AlignResult result = ColumnAligner.Align(lines, dialog.Token, dialog.EveryOccurrence, useTabs, tabSize);
                if (!result.Changed)
                {
                    SetStatusBarText($"Align On: nothing to align on \"{dialog.Token}\" — it needs to appear on two or more of the lines, outside strings and comments.");
                    return;
                }

                // Wraps the replace so one undo reverts the whole alignment; false means the
                // context is not suppressed.
                dte80.UndoContext.Open($"Align On {dialog.Token} (EvraTor)", false);
                try
                {
                    startPoint.ReplaceText(endPoint, result.Text, 0);
                    dte80.UndoContext.Close();
                }
                catch
                {
                    // Aborting rolls back a partial edit and closes the context before the
                    // exception reaches the outer handler.
                    dte80.UndoContext.SetAborted();
                    throw;
                }

                // Reselects the aligned lines; their line numbers are unchanged because alignment
                // only adds or removes spaces within lines.
                selection.MoveToLineAndOffset(first, 1, false);
                selection.MoveToLineAndOffset(last, 1, true);
                selection.EndOfLine(true);

                SetStatusBarText($"{Title}: aligned \"{dialog.Token}\" on {result.LinesAligned} line{(result.LinesAligned == 1 ? "" : "s")}.");
            }
            catch (Exception ex)
            {
                EvraTorLog.Error("AlignOn", "Align On failed", ex);
                VsShellUtilities.ShowMessageBox(
                    _package,
                    ex.Message,
                    "Align On - Error",
                    OLEMSGICON.OLEMSGICON_INFO,
                    OLEMSGBUTTON.OLEMSGBUTTON_OK,
                    OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
            }
        }

        /// <summary>
        /// The paragraph around a cursor with no selection: the cursor's line plus every adjacent
        /// non-blank line. A blank line or the edge of the document stops the walk.
        ///
        /// A blank cursor line comes back as a one-line block.
        /// </summary>
        private static (int first, int last) BlockAround(EnvDTE.TextDocument document, int line)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            var point = document.CreateEditPoint();
            bool Blank(int n)
            {
                point.MoveToLineAndOffset(n, 1);
                // GetLines takes an exclusive end line, so (n, n + 1) reads only line n.
                return string.IsNullOrWhiteSpace(point.GetLines(n, n + 1));
            }

            if (Blank(line))
            {
                return (line, line);
            }

            int first = line, last = line;
            // The last line number of the document, which bounds the downward walk.
            int lastLine = document.EndPoint.Line;
            while (first > 1 && !Blank(first - 1)) first--;
            while (last < lastLine && !Blank(last + 1)) last++;
            return (first, last);
        }

        /// <summary>The active editor view's tab settings (use tabs, tab size); spaces and 4 when they cannot be read.</summary>
        private static (bool useTabs, int tabSize) EditorTabSettings()
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            try
            {
                // Option 1 asks for the view with focus; any missing service or view falls through
                // to the defaults below.
                if (Package.GetGlobalService(typeof(SVsTextManager)) is IVsTextManager textManager &&
                    textManager.GetActiveView(1, null, out IVsTextView textView) == VSConstants.S_OK &&
                    textView != null &&
                    Package.GetGlobalService(typeof(SComponentModel)) is IComponentModel componentModel &&
                    componentModel.GetService<IVsEditorAdaptersFactoryService>()?.GetWpfTextView(textView) is { } wpfTextView)
                {
                    return (
                        !wpfTextView.Options.GetOptionValue(DefaultOptions.ConvertTabsToSpacesOptionId),
                        wpfTextView.Options.GetOptionValue(DefaultOptions.TabSizeOptionId));
                }
            }
            catch (Exception ex)
            {
                EvraTorLog.Warning("AlignOn", "Could not read the editor's tab settings; using spaces", ex);
            }

            // Reached both when a service or view is unavailable and after a failure.
            return (false, 4);
        }

        internal static void SetStatusBarText(string text)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            // Failures are swallowed so a status message never breaks the command that sent it.
            try
            {
                (Package.GetGlobalService(typeof(SVsStatusbar)) as IVsStatusbar)?.SetText(text);
            }
            catch
            {
                // The status bar is cosmetic.
            }
        }
    }
}
