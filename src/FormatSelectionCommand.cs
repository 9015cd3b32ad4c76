/*
 * Adds a menu command that formats the selection in the active text document and writes the result
 * back. Run reads the whole document, turns the selection's 1-based line and column points into
 * character offsets through a table of line starts, and hands the text and offsets to a formatter
 * delegate. It maps the returned range back to lines and columns, replaces it as one undo unit,
 * reselects the new block and reports the outcome on the status bar. Exceptions are logged and
 * shown in a message box, and every step runs on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using EvraTor.Diagnostics;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using EvraTor.Formatting;

namespace EvraTor
{
    internal sealed class FormatSelectionCommand
    {
        public const int FormatSelectionCommandId = 0x0250;
        private const string Title = "Format Selection";

        private readonly AsyncPackage _package;

        private FormatSelectionCommand(AsyncPackage package, OleMenuCommandService commandService)
        {
            _package = package;
            // The command's ID pairs FormatCommand.CommandSet with 0x0250. The MenuCommand
            // delegate refers to Execute, so it holds a reference to this instance.
            commandService.AddCommand(new MenuCommand(Execute, new CommandID(FormatCommand.CommandSet, FormatSelectionCommandId)));
        }

        public static async System.Threading.Tasks.Task InitializeAsync(AsyncPackage package)
        {
            // The service lookup and registration happen after switching to the main thread. If
            // the service is not an OleMenuCommandService, the command is silently left
            // unregistered.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            var commandService = await package.GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService;
            if (commandService != null)
            {
                new FormatSelectionCommand(package, commandService);
            }
        }

        private void Execute(object sender, EventArgs e)
        {
            // FormatterOptions.Load runs inside the lambda, so options are read again on each
            // invocation.
            Run(_package, Title, (text, start, end) => SelectionFormatter.Format(text, start, end, FormatterOptions.Load()));
        }

        /// <summary>
        /// Reads the active document and selection, runs the given formatter over the selection,
        /// and replaces the resulting range as a single undoable edit.
        /// </summary>
        internal static void Run(AsyncPackage package, string title, Func<string, int, int, SelectionFormatResult> format)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            try
            {
                var dte = (DTE2)Package.GetGlobalService(typeof(DTE));
                var doc = dte?.ActiveDocument?.Object("TextDocument") as TextDocument;
                if (doc == null)
                {
                    SetStatusBarText(title + ": no active query window.");
                    return;
                }

                var text = doc.StartPoint.CreateEditPoint().GetText(doc.EndPoint);
                var lineStarts = LineStarts(text);

                var sel = doc.Selection;
                var start = ToOffset(lineStarts, text, sel.TopPoint.Line, sel.TopPoint.LineCharOffset);
                // An empty selection passes the caret position as both start and end.
                var end = sel.IsEmpty ? start : ToOffset(lineStarts, text, sel.BottomPoint.Line, sel.BottomPoint.LineCharOffset);

                var result = format(text, start, end);
                // A null result ends the command with no status message.
                if (result == null) return;
                if (!result.Success)
                {
                    SetStatusBarText(title + ": " + result.ErrorMessage);
                    return;
                }

                // The line starts from the original text still match the document, because nothing
                // has been edited yet.
                var (fromLine, fromCol) = ToLineCol(lineStarts, result.Start);
                var (toLine, toCol) = ToLineCol(lineStarts, result.End);

                var edit = doc.CreateEditPoint(null) ;
                edit.MoveToLineAndOffset(fromLine, fromCol);
                var endEdit = doc.CreateEditPoint(null);
                endEdit.MoveToLineAndOffset(toLine, toCol);

                // If the range already holds the replacement text, no edit is made and no undo
                // entry is created.
                if (edit.GetText(endEdit) == result.Replacement)
                {
                    SetStatusBarText(title + ": nothing to change." + (result.Note == null ? "" : " " + result.Note));
                    return;
                }

                // The replacement is grouped under one named undo context. On failure the context
                // is aborted and the exception is rethrown, so the outer catch can report it.
                dte.UndoContext.Open(title + " (EvraTor)", false);
                try
                {
                    edit.ReplaceText(endEdit, result.Replacement, 0);
                    dte.UndoContext.Close();
                }
                catch
                {
                    dte.UndoContext.SetAborted();
                    throw;
                }

                // Re-select the formatted block so it can be inspected or formatted again.
                var (newToLine, newToCol) = EndOf(fromLine, fromCol, result.Replacement);
                // EndOf's example: a block inserted at (3,5) as "ab\ncd" has its last newline at
                // index 2, which gives (4, 5-2) = (4,3), just after "cd". Without a newline, "ab"
                // ends at (3,7).
                sel.MoveToLineAndOffset(fromLine, fromCol);
                sel.MoveToLineAndOffset(newToLine, newToCol, true);

                SetStatusBarText(string.Format("{0}: formatted lines {1}–{2}.{3}", title, fromLine, newToLine,
                    result.Note == null ? "" : " " + result.Note));
            }
            catch (Exception ex)
            {
                // The failure is logged first, then shown to the user with an OK-only box.
                EvraTor.Diagnostics.EvraTorLog.Error("FormatSelection", title + " failed", ex);
                VsShellUtilities.ShowMessageBox(package, ex.Message, title + " - Error",
                    OLEMSGICON.OLEMSGICON_INFO, OLEMSGBUTTON.OLEMSGBUTTON_OK, OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
            }
        }

        /// <summary>Character offset of the start of every line (0-based); index i = line i+1.</summary>
        internal static List<int> LineStarts(string text)
        {
            var starts = new List<int> { 0 };
            for (var i = 0; i < text.Length; i++)
            {
                if (text[i] == '\n') starts.Add(i + 1);
            }
            return starts;
        }

        internal static int ToOffset(List<int> lineStarts, string text, int line, int lineCharOffset)
        {
            var index = Math.Max(0, Math.Min(lineStarts.Count - 1, line - 1));
            var offset = lineStarts[index] + Math.Max(0, lineCharOffset - 1);
            return Math.Min(text.Length, offset);
        }

        /// <summary>1-based line / column for a character offset.</summary>
        internal static (int Line, int Column) ToLineCol(List<int> lineStarts, int offset)
        {
            // An exact match means the offset is a line start. Otherwise ~index is the insertion
            // point, and one less is the line containing it. With [0,2,5], offset 3 gives ~2, then
            // index 1, so the result is (2, 3-2+1) = (2,2).
            var index = lineStarts.BinarySearch(offset);
            if (index < 0) index = ~index - 1;
            return (index + 1, offset - lineStarts[index] + 1);
        }

        /// <summary>The line/column where a freshly-inserted block ends, given where it started.</summary>
        private static (int Line, int Column) EndOf(int startLine, int startCol, string inserted)
        {
            var newLines = 0;
            var last = inserted.LastIndexOf('\n');
            foreach (var ch in inserted)
            {
                if (ch == '\n') newLines++;
            }
            return last < 0
                ? (startLine, startCol + inserted.Length)
                : (startLine + newLines, inserted.Length - last);
        }

        /// <summary>Best-effort status bar feedback. Must run on the main thread.</summary>
        internal static void SetStatusBarText(string text)
        {
            // Throws off the UI thread, but any failure in the status bar itself is swallowed.
            ThreadHelper.ThrowIfNotOnUIThread();
            try
            {
                var statusBar = Package.GetGlobalService(typeof(SVsStatusbar)) as IVsStatusbar;
                statusBar?.SetText(text);
            }
            catch
            {
                // Feedback is cosmetic; a status bar failure is ignored.
            }
        }
    }
}
