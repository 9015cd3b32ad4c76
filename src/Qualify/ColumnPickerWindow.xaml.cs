using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace EvraTor.Qualify
{
    /// <summary>
    /// A Spotlight-style column palette: one search box over the
    /// columns, tables grouped, and a tick box on every row for
    /// picking several at once.
    /// </summary>
    public partial class ColumnPickerWindow : Window
    {
        private readonly ColumnPickerModel _model;
        private readonly ListCollectionView _view;
        /// <summary>
        /// Replaced with a new set on every keystroke rather than edited in place; the view's
        /// filter reads this field, so a new set only shows after _view.Refresh(). It starts with
        /// every item visible.
        /// </summary>
        private HashSet<ColumnPickerItem> _visible;
        private bool _closing;

        internal ColumnPickerWindow(IReadOnlyList<StarColumn> columns, bool tableOrder)
        {
            InitializeComponent();

            _model = new ColumnPickerModel(columns);
            _visible = new HashSet<ColumnPickerItem>(_model.Items);
            foreach (ColumnPickerItem item in _model.Items)
            {
                // Refreshes the ticked count whichever way a tick changes: Space, a mouse click on
                // the box, or select and deselect all.
                item.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == "IsChecked")
                        UpdateStatus();
                };
            }

            _view = new ListCollectionView(_model.Items.ToList());
            _view.GroupDescriptions.Add(new PropertyGroupDescription("Group"));
            // Reads the field each time it runs, so it always tests against the latest set.
            _view.Filter = o => _visible.Contains((ColumnPickerItem)o);
            ColumnList.ItemsSource = _view;

            TableOrderCheck.IsChecked = tableOrder;

            SelectFirst();
            UpdateStatus();

            // Focus waits for Loaded because the box can't take keyboard focus before the window
            // is shown. Activate comes first so the keys land here and not in the owner.
            Loaded += (s, e) =>
            {
                Activate();
                QueryBox.Focus();
                Keyboard.Focus(QueryBox);
            };
        }

        /// <summary>
        /// The columns picked, as the model returns them on commit.
        /// Null when the picker was cancelled.
        /// </summary>
        internal IReadOnlyList<StarColumn> Selected { get; private set; }

        /// <summary>Whether "order by table" is ticked in the picker.</summary>
        internal bool TableOrder => TableOrderCheck.IsChecked == true;

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // Parented to the Visual Studio window so the picker stays
            // on top of it.  Only the UI thread asks the shell for it.
            try
            {
                if (!ThreadHelper.CheckAccess())
                    return;

                IVsUIShell shell = Package.GetGlobalService(typeof(SVsUIShell)) as IVsUIShell;
                if (shell == null)
                    return;

                IntPtr owner;
                // GetDialogOwnerHwnd returns an HRESULT, and 0 is S_OK.
                if (shell.GetDialogOwnerHwnd(out owner) == 0 && owner != IntPtr.Zero)
                    new WindowInteropHelper(this).Owner = owner;
            }
            catch
            {
                // Without an owner the picker is still a usable window.
            }
        }

        /// <summary>
        /// The highlighted row is the list selection, which is separate from the ticked rows.
        /// </summary>
        private ColumnPickerItem Highlighted => ColumnList.SelectedItem as ColumnPickerItem;

        // --- Filtering ---

        private void QueryBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The set must be replaced before Refresh, since Refresh re-runs the filter against
            // it.
            _visible = new HashSet<ColumnPickerItem>(_model.Filter(QueryBox.Text));
            _view.Refresh();
            SelectFirst();
            UpdateStatus();
        }

        private void SelectFirst()
        {
            if (_view.IsEmpty)
                return;

            // MoveCurrentToFirst keeps the list current so ticking an
            // item with the keyboard doesn't just tick row one.
            _view.MoveCurrentToFirst();
            ColumnList.SelectedItem = _view.CurrentItem;
            ColumnList.ScrollIntoView(_view.CurrentItem);
        }

        private void UpdateStatus()
        {
            int total = _model.Items.Count;
            int shown = _model.Visible.Count;
            int picked = _model.CheckedCount;

            // With 1,234 columns and 12 matching this reads "12 of 1,234 columns"; with 3 ticked
            // it adds " · 3 ticked".
            string count = shown == total
                ? $"{total:N0} column{(total == 1 ? "" : "s")}"
                : (shown == 0 ? "No column matches" : $"{shown:N0} of {total:N0} columns");

            StatusText.Text = picked == 0 ? count : $"{count} · {picked:N0} ticked";
        }

        // --- Keys ---

        private void QueryBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The query box and the list share this handler, so the keys work wherever focus is. A
            // and D without Ctrl return unhandled and reach the box as typed letters.
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;

            switch (e.Key)
            {
                case Key.Return:
                    Commit();
                    break;
                case Key.Escape:
                    CloseOnce();
                    break;
                case Key.Down:
                    Move(1);
                    break;
                case Key.Up:
                    Move(-1);
                    break;
                // Next and Prior are Page Down and Page Up, which move ten rows.
                case Key.Next:
                    Move(10);
                    break;
                case Key.Prior:
                    Move(-10);
                    break;
                // With no row highlighted the key is left unhandled, so a space is typed into the
                // query.
                case Key.Space:
                    if (Highlighted == null)
                        return;
                    Highlighted.IsChecked = !Highlighted.IsChecked;
                    break;
                case Key.A:
                    if (!ctrl)
                        return;
                    _model.SelectAllVisible();
                    break;
                case Key.D:
                    if (!ctrl)
                        return;
                    _model.DeselectAllVisible();
                    break;
                default:
                    return;
            }

            // Handling the key keeps the text box from acting on it as well, for example moving
            // its caret.
            e.Handled = true;
        }

        // --- Mouse ---

        private void ColumnList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-clicking the tick box itself must not also commit;
            // it would pick the row twice over and close the window.
            if (FindParent<CheckBox>(e.OriginalSource as DependencyObject) != null)
                return;

            // With nothing ticked, a double-click is "this one, please".
            // With some ticked, it toggles the clicked row into or out
            // of that selection instead of throwing the rest away.
            if (Highlighted != null && _model.CheckedCount == 0)
                Commit();
            else if (Highlighted != null)
                Highlighted.IsChecked = !Highlighted.IsChecked;
        }

        private static T FindParent<T>(DependencyObject d) where T : DependencyObject
        {
            while (d != null)
            {
                if (d is T match)
                    return match;

                // Content elements such as Run are not Visuals, and VisualTreeHelper.GetParent
                // throws on them, so their parent is taken from the logical tree.
                d = d is Visual
                    ? VisualTreeHelper.GetParent(d)
                    : LogicalTreeHelper.GetParent(d);
            }
            return null;
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            _model.SelectAllVisible();
            // Focus goes back to the query box so typing and the keys keep working after a click.
            QueryBox.Focus();
        }

        private void DeselectAll_Click(object sender, RoutedEventArgs e)
        {
            _model.DeselectAllVisible();
            QueryBox.Focus();
        }

        private void TableOrderCheck_Changed(object sender, RoutedEventArgs e)
        {
            QueryBox?.Focus();
        }

        private void Move(int delta)
        {
            List<ColumnPickerItem> shown = _view.Cast<ColumnPickerItem>().ToList();
            if (shown.Count == 0)
                return;

            // The index is clamped to the shown rows. With nothing highlighted IndexOf gives -1,
            // so Down lands on row 0. With 5 rows and row 3 highlighted, Move(10) stops at row 4.
            int index = Math.Max(0, Math.Min(shown.Count - 1, shown.IndexOf(Highlighted) + delta));
            ColumnList.SelectedItem = shown[index];
            ColumnList.ScrollIntoView(shown[index]);
        }

        // --- Closing ---

        private void Commit()
        {
            if (_closing)
                return;

            IReadOnlyList<StarColumn> result = _model.Result(TableOrder, Highlighted);
            // An empty result leaves the picker open instead of closing with nothing picked.
            if (result.Count == 0)
                return;

            Selected = result;
            // This is set before DialogResult because that assignment closes the window, and the
            // Deactivated that can follow must not close it a second time.
            _closing = true;
            DialogResult = true;
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
            // Clicking away cancels the picker, so Selected stays null.
            CloseOnce();
        }

        private void CloseOnce()
        {
            if (_closing)
                return;

            _closing = true;
            Close();
        }
    }
}
