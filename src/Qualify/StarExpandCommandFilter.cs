/*
 * Attaches one command filter to each editable SQL text view. The filter intercepts Tab and, when
 * the option is on and the character before the caret is a star in a place SqlContextAnalyzer
 * classes as star expansion, replaces it with a column list. Every other command, and any Tab it
 * does not take, passes to the next target in the view's chain. Expansion parses the caret's batch
 * and falls back to the enclosing statement when the batch does not parse. The edits are applied
 * as one buffer edit, the caret moves to the end of the expansion, and the counts go to the status
 * bar.
 */
namespace EvraTor.Qualify
{
    using System;
    using System.ComponentModel.Composition;
    using Microsoft.VisualStudio.Editor;
    using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
    using Microsoft.VisualStudio.OLE.Interop;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.TextManager.Interop;
    using Microsoft.VisualStudio.Text;
    using Microsoft.VisualStudio.Text.Editor;
    using Microsoft.VisualStudio.Utilities;
    using EvraTor.Diagnostics;
    using EvraTor.Formatting;
    using EvraTor.IntelliSense;
    using EvraTor.Settings;
    using EvraTor.Snippets;
    using VSConstants = Microsoft.VisualStudio.VSConstants;

    /// <summary>
    /// Taps the editor's command chain and, when the option is on, turns <c>*</c>
    /// into a qualified column list when Tab is pressed right after it.
    /// </summary>
    [Export(typeof(IVsTextViewCreationListener))]
    [ContentType("SQL")]
    [TextViewRole(PredefinedTextViewRoles.Editable)]
    [Name("EvraTor Star Expand Command Filter")]
    internal sealed class StarExpandCommandFilterProvider : IVsTextViewCreationListener
    {
        [Import]
        internal IVsEditorAdaptersFactoryService AdapterFactory { get; set; }

        [Import]
        internal IAsyncCompletionBroker CompletionBroker { get; set; }

        public void VsTextViewCreated(IVsTextView textViewAdapter)
        {
            IWpfTextView wpfView = AdapterFactory?.GetWpfTextView(textViewAdapter);
            // Storing the filter as a singleton view property means a view gets one filter even if
            // this callback runs twice. When the adapter factory yields no WPF view, no filter is
            // created.
            wpfView?.Properties.GetOrCreateSingletonProperty(() =>
                new StarExpandCommandFilter(textViewAdapter, wpfView, CompletionBroker));
        }
    }

    internal sealed class StarExpandCommandFilter : IOleCommandTarget
    {
        private const string Title = "Expand *";
        private readonly IWpfTextView _textView;
        private readonly IAsyncCompletionBroker _broker;
        private readonly IOleCommandTarget _next;

        public StarExpandCommandFilter(
            IVsTextView textViewAdapter, IWpfTextView textView, IAsyncCompletionBroker broker)
        {
            _textView = textView;
            _broker = broker;
            ThreadHelper.ThrowIfNotOnUIThread();
            // AddCommandFilter inserts this filter ahead of the existing targets and returns the
            // previous head in _next, which receives every forwarded command.
            textViewAdapter.AddCommandFilter(this, out _next);
        }

        public int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // When there is no next target, the command is reported as unsupported instead of
            // being claimed.
            return _next?.QueryStatus(ref pguidCmdGroup, cCmds, prgCmds, pCmdText) ??
                VSConstants.OLECMDERR_E_NOTSUPPORTED;
        }

        public int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (pguidCmdGroup == VSConstants.VSStd2K && nCmdID == (uint)VSConstants.VSStd2KCmdID.TAB)
            {
                try
                {
                    // Returning S_OK without forwarding consumes the keystroke, so no tab
                    // character is typed. After an exception, the Tab falls through to normal
                    // handling.
                    if (HandleTab())
                        return VSConstants.S_OK;
                }
                catch (Exception ex)
                {
                    EvraTorLog.Error("StarExpand", "Tab after * failed", ex);
                }
            }
            return _next?.Exec(
                ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut) ?? VSConstants.OLECMDERR_E_NOTSUPPORTED;
        }

        /// <summary>True when the Tab press was consumed.</summary>
        private bool HandleTab()
        {
            // An active completion session or snippet session keeps Tab, and so do a non-empty
            // selection and a caret in virtual space. In each of these cases false lets the
            // ordinary Tab run.
            if (!EvraTorSettings.Current.TabExpandsSelectStar || !_textView.Selection.IsEmpty ||
                _textView.Caret.InVirtualSpace)
                return false;
            if (_broker?.IsCompletionActive(_textView) == true)
                return false;
            if (_textView.Properties.TryGetProperty(
                    typeof(SnippetSession), out SnippetSession session) && session?.IsActive == true)
                return false;

            var snapshot = _textView.TextBuffer.CurrentSnapshot;
            int caret = _textView.Caret.Position.BufferPosition.Position;
            // The caret == 0 check keeps the next test from reading index -1.
            if (caret == 0 || snapshot[caret - 1] != '*')
                return false;

            string documentText = snapshot.GetText();
            var analysis = SqlContextAnalyzer.Analyze(documentText, caret);
            if (analysis.Type != SqlContextAnalyzer.CompletionType.StarExpansion)
                return false;

            // From here on, failures return true. The Tab is still consumed and the reason is
            // shown, instead of inserting a tab after the star.
            var context = ColumnLookupContext.TryCreate(out string reason);
            if (context == null)
            {
                QualifyColumnsCommand.SetStatusBarText($"{Title}: {reason}");
                return true;
            }
            // The layout is measured from where the replaced text begins. For example, with the
            // caret at 20 and a replace length of 3, the indent is the text from the line start up
            // to offset 17.
            var layout = Layout(snapshot, caret - analysis.StarReplaceLength);

            // The caret's batch if it parses; otherwise just the statement around it.
            var localTables = LocalTableScanner.Scan(documentText);
            StarExpansionResult result = null;
            int baseOffset = 0;
            // The batch is tried first and the statement second. If both fail to parse, the
            // statement's result remains and is handled by the Success check below. baseOffset
            // always matches the span that produced result.
            foreach (var (start, length) in new[] {
                SqlContextAnalyzer.GetBatchSpan(documentText, caret),
                SqlContextAnalyzer.GetStatementSpan(documentText, caret) })
            {
                baseOffset = start;
                // The caret is passed relative to the span. The returned edit offsets and
                // ExpansionEnd are span-relative too, which is why baseOffset is added back below.
                result = ColumnQualifier.ExpandStar(
                    documentText.Substring(start, length),
                    caret - start,
                    name => context.Lookup(name, localTables),
                    layout);
                if (!result.DidNotParse)
                    break;
            }

            if (!result.Success)
            {
                QualifyColumnsCommand.SetStatusBarText($"{Title}: {result.ErrorMessage}.");
                return true;
            }

            // All replacements go through one ITextEdit, so their offsets all refer to the same
            // pre-edit snapshot and apply together. Apply returns the new snapshot the caret is
            // placed in.
            using (ITextEdit edit = _textView.TextBuffer.CreateEdit())
            {
                foreach (var (offset, length, text) in result.Edits)
                    edit.Replace(baseOffset + offset, length, text);
                snapshot = edit.Apply();
            }
            _textView.Caret.MoveTo(new SnapshotPoint(snapshot, baseOffset + result.ExpansionEnd));

            // For example, 0 tables adds nothing, 1 adds ", aliased 1 table" and 3 adds ", aliased
            // 3 tables". "columns" is always plural.
            string tables = result.TablesAliased == 0
                ? ""
                : result.TablesAliased == 1 ? ", aliased 1 table" : $", aliased {result.TablesAliased} tables";
            QualifyColumnsCommand.SetStatusBarText(
                $"{Title}: {result.ColumnsExpanded} columns{tables}.");
            return true;
        }

        /// <summary>
        /// The list layout, read once as the command runs: stacking and comma position
        /// from the formatter options, the star's indent and the line break to use.
        /// </summary>
        private static StarListLayout Layout(ITextSnapshot snapshot, int starStart)
        {
            FormatterOptions options;
            // If the formatter options cannot be loaded, defaults are used so the expansion still
            // proceeds.
            try
            {
                options = FormatterOptions.Load();
            }
            catch
            {
                options = new FormatterOptions();
            }

            var line = snapshot.GetLineFromPosition(starStart);
            string newLine = line.GetLineBreakText();
            // A last line without a break returns empty break text. In that case the first line's
            // break is used when there are several lines, and Environment.NewLine is used for a
            // single-line document.
            if (string.IsNullOrEmpty(newLine))
                newLine = snapshot.LineCount > 1
                    ? snapshot.GetLineFromLineNumber(0).GetLineBreakText()
                    : Environment.NewLine;

            return new StarListLayout
            {
                Stacked = options.SelectColumnLayout != default(SelectColumnLayoutOption),
                LeadingCommas = options.CommaPosition == CommaPositionOption.LeadingComma,
                LeadingCommaKeepIndent = options.LeadingCommaKeepIndent,
                Indent = StarListLayout.IndentFor(
                    snapshot.GetText((int)line.Start, starStart - (int)line.Start)),
                NewLine = newLine,
            };
        }
    }
}
