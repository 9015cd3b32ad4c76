/*
 * Shows a modal pick list of column entries that narrows as the user types, using
 * GridColumnMatcher for filtering and ordering. The text box keeps focus and drives the list's
 * selection, Enter or a double click commits the selected entry through Selected and a true
 * DialogResult, and Escape or losing activation closes with no selection. A single _closing flag
 * makes these exits happen at most once, and the window is owned by the Visual Studio dialog owner
 * so it stays above the IDE.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace EvraTor.ResultsGrid.Columns
{
    public partial class GoToColumnWindow : Window
    {
        private readonly IReadOnlyList<GridColumnEntry> _all;
        /// <summary>
        /// Once set, later commits and closes are ignored, e.g. Deactivated firing while the window
        /// is already closing after a commit.
        /// </summary>
        private bool _closing;

        internal GoToColumnWindow(IReadOnlyList<GridColumnEntry> entries)
        {
            InitializeComponent();
            _all = entries;
            // The list is filled with every entry before the window is shown, and the first entry
            // is preselected.
            Apply("");

            Loaded += (s, e) =>
            {
                Activate();
                QueryBox.Focus();
                System.Windows.Input.Keyboard.Focus(QueryBox);
            };
        }

        /// <summary>The column to go to; null when cancelled.</summary>
        internal GridColumnEntry Selected { get; private set; }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            try
            {
                // The shell service lookup needs the UI thread; off it, the window simply has no
                // owner.
                if (!ThreadHelper.CheckAccess()) return;
                if (Package.GetGlobalService(typeof(SVsUIShell)) is IVsUIShell shell
                    && shell.GetDialogOwnerHwnd(out IntPtr hwnd) == VSConstants.S_OK && hwnd != IntPtr.Zero)
                {
                    new System.Windows.Interop.WindowInteropHelper(this).Owner = hwnd;
                }
            }
            catch { }
        }

        #region Filtering

        private void Apply(string query)
        {
            var shown = GridColumnMatcher.Filter(_all, query);
            ColumnList.ItemsSource = shown;
            if (shown.Count > 0)
            {
                ColumnList.SelectedIndex = 0;
                ColumnList.ScrollIntoView(shown[0]);
            }

            // Distinct GridOrder values count result sets; entries from the focused grid (0) and
            // grid 2 give " across 2 result sets".
            int gridCount = _all.Select(x => x.GridOrder).Distinct().Count();
            string across = gridCount > 1 ? $" across {gridCount} result sets" : "";

            // Examples: blank query with 12 columns shows "12 columns"; a query matching 3 shows
            // "3 of 12 columns".
            StatusText.Text = string.IsNullOrWhiteSpace(query)
                ? $"{_all.Count:N0} column{(_all.Count == 1 ? "" : "s")}{across}"
                : shown.Count == 0
                    ? "No column matches"
                    : $"{shown.Count:N0} of {_all.Count:N0} column{(_all.Count == 1 ? "" : "s")}{across}";
        }

        private void QueryBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            Apply(QueryBox.Text);
        }

        #endregion

        #region Keys

        /// <summary>
        /// The box keeps focus while you type, so the arrows, Enter and Esc are routed from here rather
        /// than from the list (which otherwise swallows them for typeahead).
        /// </summary>
        private void QueryBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Down: Move(1); e.Handled = true; break;
                case Key.Up: Move(-1); e.Handled = true; break;
                case Key.PageDown: Move(10); e.Handled = true; break;
                case Key.PageUp: Move(-10); e.Handled = true; break;
                case Key.Return: Commit(ColumnList.SelectedItem as GridColumnEntry); e.Handled = true; break;
                case Key.Escape: CloseOnce(); e.Handled = true; break;
            }
        }

        private void ColumnList_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return) { Commit(ColumnList.SelectedItem as GridColumnEntry); e.Handled = true; }
            else if (e.Key == Key.Escape) { CloseOnce(); e.Handled = true; }
        }

        private void ColumnList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Commit(ColumnList.SelectedItem as GridColumnEntry);
        }

        private void Move(int delta)
        {
            int count = ColumnList.Items.Count;
            if (count == 0) return;
            // The index is clamped to the list, e.g. 5 items at index 3 with PageDown gives min(4,
            // 13) = 4; from no selection (-1), Down gives 0.
            ColumnList.SelectedIndex = Math.Max(0, Math.Min(count - 1, ColumnList.SelectedIndex + delta));
            ColumnList.ScrollIntoView(ColumnList.SelectedItem);
        }

        private void Commit(GridColumnEntry entry)
        {
            if (entry == null || _closing) return;
            Selected = entry;
            _closing = true;
            // Setting DialogResult closes a window shown with ShowDialog and makes ShowDialog
            // return true.
            DialogResult = true;
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
            // Clicking outside the dialog dismisses it as a cancel.
            CloseOnce();
        }

        private void CloseOnce()
        {
            if (_closing) return;
            _closing = true;
            Close();
        }

        #endregion
    }
}
