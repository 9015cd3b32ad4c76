using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Utilities;
using EvraTor.Cache;
using EvraTor.Diagnostics;
using EvraTor.Formatting;
using EvraTor.IntelliSense;
using EvraTor.Settings;
using EvraTor.Snippets;

namespace EvraTor.Qualify
{
    /// <summary>
    /// Tab on a <c>SELECT *</c> (or <c>ALIAS.*</c>) expands it to the cached
    /// column list.
    ///
    /// The raw Tab passes through untouched unless every one of these holds —
    ///
    ///   * the "Tab after SELECT * expands..." setting is on,
    ///   * nothing is selected, the caret isn't in virtual space, and no
    ///     completion is up,
    ///   * a snippet session is NOT active, so its Tab keeps filling
    ///     placeholders,
    ///   * the caret directly follows a <c>*</c>,
    ///   * the analyzer reads the <c>*</c> as a star to expand.
    ///
    /// Shift+Tab is wired the same way with its own setting, opens a column
    /// picker and, when the caret is inside a column list, inserts the picked
    /// columns there instead.
    /// </summary>
    [Export(typeof(IVsTextViewCreationListener))]
    [ContentType("SQL")]
    [TextViewRole(PredefinedTextViewRoles.Editable)]
    [Name("EvraTor Star Expand Command Filter")]
    internal sealed class StarExpandCommandFilterProvider : IVsTextViewCreationListener
    {
        [Import]
        internal IVsEditorAdaptersFactoryService AdapterFactory { get; set; } = null!;

        [Import]
        internal IAsyncCompletionBroker CompletionBroker { get; set; } = null!;

        /// <summary>
        /// The singleton property gives each view at most one filter, even if this runs again for
        /// the same view.
        /// </summary>
        public void VsTextViewCreated(IVsTextView textViewAdapter)
        {
            var wpfView = AdapterFactory?.GetWpfTextView(textViewAdapter);
            if (wpfView == null)
                return;

            wpfView.Properties.GetOrCreateSingletonProperty(
                () => new StarExpandCommandFilter(textViewAdapter, wpfView, CompletionBroker));
        }
    }

    internal sealed class StarExpandCommandFilter : IOleCommandTarget
    {
        private const string Title = "Expand *";
        private const string PickTitle = "Pick columns";

        private readonly IWpfTextView _textView;
        private readonly IAsyncCompletionBroker _broker;
        private readonly IOleCommandTarget _next;

        public StarExpandCommandFilter(IVsTextView textViewAdapter, IWpfTextView textView, IAsyncCompletionBroker broker)
        {
            _textView = textView;
            _broker = broker;
            ThreadHelper.ThrowIfNotOnUIThread();
            // Puts this filter ahead of the existing chain. _next receives every command this
            // filter does not consume.
            textViewAdapter.AddCommandFilter(this, out _next);
        }

        public int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // When no next target was obtained, the command is reported as not supported.
            return _next?.QueryStatus(ref pguidCmdGroup, cCmds, prgCmds, pCmdText) ?? (int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED;
        }

        public int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (pguidCmdGroup == VSConstants.VSStd2K)
            {
                var command = (VSConstants.VSStd2KCmdID)nCmdID;
                if (command == VSConstants.VSStd2KCmdID.TAB || command == VSConstants.VSStd2KCmdID.BACKTAB)
                {
                    // Tab expands every column; Shift+Tab (BACKTAB) opens the picker.
                    var pick = nCmdID == (uint)VSConstants.VSStd2KCmdID.BACKTAB;
                    try
                    {
                        // Handled only when a star or column list is recognised;
                        // otherwise (and on any failure) the original Tab falls
                        // through to the editor untouched.
                        if (HandleTab(pick))
                            return VSConstants.S_OK;
                    }
                    catch (Exception ex)
                    {
                        EvraTorLog.Error("StarExpand", pick ? "Shift+Tab after * failed" : "Tab after * failed", ex);
                    }
                }
            }

            return _next?.Exec(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut) ?? (int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED;
        }

        /// <summary>
        /// Expands the <c>*</c> (or <c>alias.*</c>) after the caret; Shift+Tab
        /// with the caret in an identifier list inserts the columns there
        /// instead. Returns true when the Tab was consumed.
        /// </summary>
        private bool HandleTab(bool pick)
        {
            // Read fresh per keystroke so a change takes effect immediately.
            var settings = EvraTorSettings.Current;
            if (!(pick ? settings.ShiftTabPicksStarColumns : settings.TabExpandsSelectStar)
                || !_textView.Selection.IsEmpty || _textView.Caret.InVirtualSpace)
            {
                return false;
            }

            // Tab also accepts a highlighted completion; never expand a star on
            // that keystroke.
            if (_broker?.IsCompletionActive(_textView) ?? false)
                return false;

            // An active snippet session owns Tab.
            if (_textView.Properties.TryGetProperty<SnippetSession>(typeof(SnippetSession), out var session)
                && session?.IsActive == true)
            {
                return false;
            }

            ITextSnapshot snapshot = _textView.TextBuffer.CurrentSnapshot;
            int caret = _textView.Caret.Position.BufferPosition.Position;
            // With the caret at position 0 there is no character before it, and snapshot[caret -
            // 1] would be out of range.
            if (caret == 0)
                return false;

            // The full text is read only when the caret follows a '*' or a
            // column list may be picked.
            string? documentText = null;
            int starReplaceLength = 0;
            if (snapshot[caret - 1] == '*')
            {
                documentText = snapshot.GetText();
                var analysis = SqlContextAnalyzer.Analyze(documentText, caret);
                if (analysis.Type == SqlContextAnalyzer.CompletionType.StarExpansion)
                    starReplaceLength = analysis.StarReplaceLength;
            }

            ColumnListSlot? slot = null;
            // No star to expand. Plain Tab goes to the editor; only Shift+Tab goes on to look for
            // a column list.
            if (starReplaceLength == 0)
            {
                if (!pick)
                    return false;
                var line = snapshot.GetLineFromPosition(caret);
                // At the start of a line or after only whitespace, Shift+Tab falls through to the
                // editor.
                if (string.IsNullOrWhiteSpace(snapshot.GetText(line.Start, caret - line.Start)))
                    return false;

                documentText ??= snapshot.GetText();
                var (batchStart, batchLength) = SqlContextAnalyzer.GetBatchSpan(documentText, caret);
                slot = ColumnListSlot.Find(
                    documentText.Substring(batchStart, batchLength),
                    caret - batchStart);
                if (slot == null)
                    return false;
            }

            var title = pick ? PickTitle : Title;

            // On failure, the status bar names the step that failed.
            if (ColumnLookupContext.TryCreate(out var failure) is not { } context)
            {
                QualifyColumnsCommand.SetStatusBarText(title + ": " + failure);
                // The key is still consumed, so no tab character lands after the star when the
                // lookup cannot start.
                return true;
            }

            // Only Shift+Tab asks the user to pick columns; Tab takes them all.
            ColumnPickerWindow? picker = null;
            Func<IReadOnlyList<StarColumn>, IReadOnlyList<StarColumn>?>? choose = null;
            if (pick)
            {
                // Runs only if the qualifier or PickInsertColumns asks for a choice. Until then
                // picker stays null and no order is remembered.
                choose = columns =>
                {
                    picker = new ColumnPickerWindow(columns, settings.ColumnPickerTableOrder);
                    PlaceAtCaret(picker, caret);
                    // Closing the picker any way but OK returns null, which reads as cancelled.
                    return picker.ShowDialog() == true ? picker.Selected : null;
                };
            }

            // Every inserted column starts where `*` was — one per line when
            // the settings say a select list is laid out stacked.
            var layout = Layout(snapshot, caret - starReplaceLength);
            if (slot != null && IsWordChar(snapshot[caret - 1]))
                layout.Indent += " ";

            // Tables the document declares itself resolve from the document.
            IReadOnlyList<LocalTableScanner.LocalTable> localTables = LocalTableScanner.Scan(documentText);

            // An INSERT column list takes the target's cached columns.
            StarExpansionResult? result = null;
            // Insert-list edits carry absolute caret offsets, so the base stays 0 on that path.
            int documentStart = 0;
            if (slot != null && slot.Kind == ColumnListKind.InsertColumns)
            {
                result = PickInsertColumns(
                    slot,
                    context.Columns(slot.Target, localTables),
                    caret, layout, choose);
            }
            else
            {
                // The whole batch first; if it does not parse, the statement
                // at the caret on its own.
                foreach (var (batchStart, batchLength) in new[]
                         {
                             SqlContextAnalyzer.GetBatchSpan(documentText, caret),
                             SqlContextAnalyzer.GetStatementSpan(documentText, caret),
                         })
                {
                    // Edits are relative to the span that produced them. The base tracks the span
                    // of the last attempt.
                    documentStart = batchStart;
                    string sql = documentText.Substring(batchStart, batchLength);
                    Func<QualifierTableName, IReadOnlyCollection<string>?> lookup = name =>
                        context.Lookup(name, localTables);

                    result = slot == null
                        ? ColumnQualifier.ExpandStar(sql, caret - batchStart, lookup, layout, choose)
                        : ColumnQualifier.PickIntoList(sql, caret - batchStart, lookup, layout, choose);
                    // When neither span parses, the statement's result stands and its error is
                    // reported below.
                    if (!result.DidNotParse)
                        break;
                }
            }

            // A column-table order the user switched in the picker becomes the
            // remembered setting.
            if (picker != null && picker.TableOrder != settings.ColumnPickerTableOrder)
                RememberTableOrder(picker.TableOrder);

            // result is set on every path: PickInsertColumns always returns one, and the loop runs
            // at least once.
            if (result!.Cancelled)
                return true;

            if (!result.Success)
            {
                QualifyColumnsCommand.SetStatusBarText(title + ": " + result.ErrorMessage + ".");
                return true;
            }

            // The buffer can change while the picker is open; then nothing is
            // inserted.
            if (_textView.TextBuffer.CurrentSnapshot != snapshot)
            {
                QualifyColumnsCommand.SetStatusBarText(
                    title + ": the query changed while the picker was open, so nothing was inserted.");
                return true;
            }

            using (var edit = _textView.TextBuffer.CreateEdit())
            {
                // All edits share one ITextEdit, so every offset refers to the original snapshot
                // and the change applies in one step.
                foreach (var (offset, length, replacement) in result.Edits)
                    edit.Replace(documentStart + offset, length, replacement);
                snapshot = edit.Apply();
            }

            // The caret is placed in the new snapshot, right after the inserted columns.
            _textView.Caret.MoveTo(new SnapshotPoint(snapshot, documentStart + result.ExpansionEnd));

            var tables = result.TablesAliased switch
            {
                0 => "",
                1 => ", aliased 1 table",
                _ => $", aliased {result.TablesAliased} tables",
            };
            var columns = result.ColumnsExpanded == 1 ? "1 column" : $"{result.ColumnsExpanded} columns";
            QualifyColumnsCommand.SetStatusBarText($"{title}: {columns}{tables}.");
            return true;
        }

        /// <summary>
        /// ']' counts as part of a word, so a bracket-quoted identifier ends a word.
        /// </summary>
        private static bool IsWordChar(char c) =>
            char.IsLetterOrDigit(c) || c == ']' || c == '_';

        /// <summary>
        /// Shift+Tab inside an INSERT column list: the target's settable cached
        /// columns not already listed go in at the caret — never a query, the
        /// cache only.
        /// </summary>
        private static StarExpansionResult? PickInsertColumns(
            ColumnListSlot slot, IReadOnlyList<Cache.Models.CachedColumn>? columns,
            int caret, StarListLayout layout, Func<IReadOnlyList<StarColumn>, IReadOnlyList<StarColumn>?>? choose)
        {
            if (columns == null)
            {
                return new StarExpansionResult
                {
                    ErrorMessage = $"the columns of {slot.Target} are not known",
                };
            }

            // Column names are compared ignoring case, so "Id" already listed excludes "ID".
            var listed = new HashSet<string>(slot.Listed, StringComparer.OrdinalIgnoreCase);
            var table = slot.Target.ToString();
            var candidates = columns
                .Where(c => UpdateTemplateBuilder.IsSettable(c) && !listed.Contains(c.ColumnName))
                .Select(c => new StarColumn(table, null, c.ColumnName, SqlIdentifierQuoting.QuoteIfNeeded(c.ColumnName), 0))
                .ToList();
            if (candidates.Count == 0)
            {
                return new StarExpansionResult
                {
                    ErrorMessage = $"every column of {slot.Target} that an INSERT can set is already in the list",
                };
            }

            var candidateSet = new HashSet<StarColumn>(candidates);
            // Only offered columns are kept, each once, whatever the picker returns.
            var picked = choose!(candidates)?.Where(candidateSet.Contains).Distinct().ToList();

            // Nothing picked counts as cancelled.
            if (picked == null || picked.Count == 0)
                return new StarExpansionResult { Cancelled = true, ErrorMessage = "no columns were picked" };

            string text = layout.Join(picked.Select(c => c.Text).ToList());
            return new StarExpansionResult
            {
                Success = true,
                Edits = new[] { (caret, 0, text) },
                ExpansionEnd = caret + text.Length,
                ColumnsExpanded = picked.Count,
            };
        }

        /// <summary>Writes the picker's new order back to the user's settings store.</summary>
        private static void RememberTableOrder(bool tableOrder)
        {
            try
            {
                // Loads the stored settings, changes only the order and saves. A failure is only
                // logged, and the picked columns still go in.
                var settings = EvraTorSettings.Load();
                settings.ColumnPickerTableOrder = tableOrder;
                settings.Save();
            }
            catch (Exception ex)
            {
                EvraTorLog.Warning("StarExpand", "Could not save the column picker's order", ex);
            }
        }

        /// <summary>
        /// Opens the picker below the caret line, kept within the working area
        /// of the screen the editor is on. Anything that can't be established
        /// falls back to centring it on the screen.
        /// </summary>
        private void PlaceAtCaret(Window window, int caret)
        {
            try
            {
                var view = _textView;
                if (view.TextViewLines?.GetTextViewLineContainingBufferPosition(new SnapshotPoint(view.TextSnapshot, caret))
                    is { } line && view.VisualElement.IsVisible)
                {
                    var bounds = line.GetCharacterBounds(new SnapshotPoint(view.TextSnapshot, Math.Max(0, caret - 1)));
                    // Subtracting the viewport offsets turns text-layout coordinates into
                    // coordinates on the view element.
                    var below = view.VisualElement.PointToScreen(new Point(bounds.Left - view.ViewportLeft, line.Bottom - view.ViewportTop));

                    // PointToScreen is in device pixels; placement is in
                    // device-independent units, or the window ignores every
                    // position it is given by the display scale factor.
                    var matrix = PresentationSource.FromVisual(view.VisualElement)?.CompositionTarget?.TransformFromDevice
                                 ?? System.Windows.Media.Matrix.Identity;
                    var point = matrix.Transform(below);

                    // Screen.FromPoint works in device pixels, so it takes the untransformed
                    // point.
                    var working = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point((int)below.X, (int)below.Y)).WorkingArea;
                    var area = new Rect(matrix.Transform(new Point(working.Left, working.Top)),
                                        matrix.Transform(new Point(working.Right, working.Bottom)));

                    // Keeps the window horizontally within the working area. With an area of
                    // 0–1920, a width of 400 and X at 1800, Left becomes 1520.
                    window.Left = Math.Max(area.Left, Math.Min(point.X, area.Right - window.Width));
                    window.Top = point.Y + 2;
                    // ActualHeight is known only after rendering. If the window overflows the
                    // bottom of the working area, it moves above the caret line.
                    window.ContentRendered += (_, _) =>
                    {
                        if (window.Top + window.ActualHeight > area.Bottom)
                            window.Top = Math.Max(area.Top, point.Y - line.Height - window.ActualHeight - 2);
                    };
                    return;
                }
            }
            catch (Exception ex)
            {
                EvraTorLog.Warning("StarExpand", "Could not place the column picker at the caret", ex);
            }

            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        private static StarListLayout Layout(ITextSnapshot snapshot, int starStart)
        {
            FormatterOptions options;
            // Unreadable formatter options fall back to the defaults rather than blocking the
            // expansion.
            try { options = FormatterOptions.Load(); }
            catch { options = new FormatterOptions(); }

            var line = snapshot.GetLineFromPosition(starStart);
            var indent = StarListLayout.IndentFor(snapshot.GetText(line.Start, starStart - line.Start));

            // The line break the buffer already uses.
            string newLine = line.GetLineBreakText();
            if (string.IsNullOrEmpty(newLine))
                newLine = snapshot.LineCount > 1 ? snapshot.GetLineFromLineNumber(0).GetLineBreakText() : Environment.NewLine;

            return new StarListLayout
            {
                Stacked = options.SelectColumnLayout != SelectColumnLayoutOption.SameLine,
                LeadingCommas = options.CommaPosition == CommaPositionOption.LeadingComma,
                LeadingCommaKeepIndent = options.LeadingCommaKeepIndent,
                Indent = indent,
                NewLine = newLine,
            };
        }
    }
}
