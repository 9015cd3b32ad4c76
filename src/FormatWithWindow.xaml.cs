using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using EvraTor.Formatting;
using EvraTor.Settings;
using Task = System.Threading.Tasks.Task;

namespace EvraTor
{
    public partial class FormatWithWindow : Window
    {
        /// <summary>
        /// Working copy of the saved presets; its order is the slot order, so index 0 is Format
        /// Preset 1. Every edit writes the whole list back through Persist.
        /// </summary>
        private List<FormatPreset> _presets;
        /// <summary>
        /// Set while the code fills the controls, so the change events it raises do not reload a
        /// preset or recompute the buttons halfway through.
        /// </summary>
        private bool _loading;

        internal FormatWithWindow()
        {
            InitializeComponent();

            _presets = EvraTorSettings.Load().GetFormatPresets();
            // With no presets this passes -1, which leaves the list unselected; the next line then
            // shows an empty preset so the rule controls still get a defined state.
            Refresh(_presets.Count > 0 ? 0 : -1);
            if (_presets.Count == 0) ShowPreset(new FormatPreset());
        }

        /// <summary>The preset the user ran — <see langword="null"/> when cancelled.</summary>
        internal FormatPreset Chosen { get; private set; }

        /// <summary>
        /// Gives the dialog the shell's dialog owner, so it opens over Visual Studio rather
        /// than at whatever position the window would otherwise pick on its own.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // in OnSourceInitialized: the source (HWND) exists at this point but the window
            // has not been shown yet, so the owner is known before the first paint and the
            // dialog never flashes up in the corner first. Must run on the UI thread.
            // try: a stray exception out of a WPF lifecycle override brings the whole
            // process down, not just this window.
            try
            {
                if (!ThreadHelper.CheckAccess())
                    return;

                var shell = Package.GetGlobalService(typeof(SVsUIShell)) as IVsUIShell;
                if (shell == null)
                    return;

                if (shell.GetDialogOwnerHwnd(out var owner) != VSConstants.S_OK
                    || owner == IntPtr.Zero)
                    return;

                new WindowInteropHelper(this).Owner = owner;
            }
            catch
            {
                // no owner just leaves the dialog floating at its own position
            }
        }

        private void Refresh(int select)
        {
            _loading = true;
            PresetList.ItemsSource = _presets
                .Select((p, i) => new Row(p, i))
                .ToList();
            // Clamps the requested row to the list, so after deleting the last row, or with an
            // empty list, this selects the last row or -1.
            PresetList.SelectedIndex = Math.Min(select, _presets.Count - 1);
            _loading = false;

            // The selection was set while _loading was true, so the handler skipped it; the preset
            // is shown here instead.
            if (PresetList.SelectedItem is Row row)
                ShowPreset(row.Preset);
            UpdateButtons();
        }

        private void ShowPreset(FormatPreset preset)
        {
            _loading = true;
            FullFormatBox.IsChecked = preset.FullFormat;
            KeywordCaseCombo.SelectedIndex = CaseIndex(preset.KeywordCase);
            FunctionCaseCombo.SelectedIndex = CaseIndex(preset.FunctionCase);
            IndentationCombo.SelectedIndex = (int)preset.Indentation;
            RemoveBracketsBox.IsChecked = preset.RemoveBrackets;
            ShortJoinsBox.IsChecked = preset.ShortJoinKeywords;
            SemicolonsBox.IsChecked = preset.AddSemicolons;
            TrimBox.IsChecked = preset.TrimTrailingWhitespace;
            NameBox.Text = preset.Name;
            _loading = false;
            UpdateButtons();
        }

        /// <summary>
        /// Builds a new preset from the controls on each call. An unselected combo (index -1) maps
        /// to Unchanged or to indentation 0 instead of an out-of-range value.
        /// </summary>
        private FormatPreset Current() => new FormatPreset
        {
            Name = NameBox.Text.Trim(),
            FullFormat = FullFormatBox.IsChecked == true,
            KeywordCase = CaseAt(KeywordCaseCombo.SelectedIndex),
            FunctionCase = CaseAt(FunctionCaseCombo.SelectedIndex),
            Indentation = (IndentConversion)Math.Max(0, IndentationCombo.SelectedIndex),
            RemoveBrackets = RemoveBracketsBox.IsChecked == true,
            ShortJoinKeywords = ShortJoinsBox.IsChecked == true,
            AddSemicolons = SemicolonsBox.IsChecked == true,
            TrimTrailingWhitespace = TrimBox.IsChecked == true
        };

        /// <summary>
        /// Maps the enum to the combo order Unchanged, UPPERCASE, lowercase. Any other value shows
        /// as Unchanged; CaseAt is the reverse.
        /// </summary>
        private static int CaseIndex(CasingOption c) => c switch
        {
            CasingOption.Upper => 1,
            CasingOption.Lower => 2,
            _ => 0
        };
        private static CasingOption CaseAt(int i) => i switch
        {
            1 => CasingOption.Upper,
            2 => CasingOption.Lower,
            _ => CasingOption.Unchanged
        };

        // ---- button states ----------------------------------------------------

        private void UpdateButtons()
        {
            // Checkbox and combo events can fire during InitializeComponent, before the later
            // controls exist.
            if (ApplyButton == null) return;

            var current = Current();
            ApplyButton.IsEnabled = !current.IsEmpty;

            // saving overwrites the matching name silently, so say what is about to happen
            var exists = _presets.Any(p => string.Equals(p.Name, current.Name,
                StringComparison.OrdinalIgnoreCase));
            // A preset needs a name and at least one rule to be saved. Formatting only needs one
            // rule.
            SaveButton.IsEnabled = !current.IsEmpty && current.Name.Length > 0;
            SaveButton.Content = exists ? "Update preset" : "Save preset";

            DeleteButton.IsEnabled = PresetList.SelectedItem != null;
            MoveUpButton.IsEnabled = PresetList.SelectedIndex > 0;
        }

        private void PresetList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_loading && PresetList.SelectedItem is Row row)
                ShowPreset(row.Preset);
            UpdateButtons();
        }

        /// <summary>
        /// Runs the rules in the controls, which the selection has just loaded, so unsaved edits to
        /// the selected preset are run as well.
        /// </summary>
        private void PresetList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (PresetList.SelectedItem is Row)
                Apply_Click(sender, e);
        }

        private void Rule_Changed(object sender, RoutedEventArgs e)
        {
            if (!_loading) UpdateButtons();
        }

        private void NameBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_loading) UpdateButtons();
        }

        // ---- presets ----------------------------------------------------------

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            var preset = Current();
            if (preset.IsEmpty || preset.Name.Length == 0) return;

            // Names match without regard to case, so saving "Caps" over "caps" replaces that
            // preset in its slot and takes the new spelling.
            int replaced = _presets.FindIndex(p =>
                string.Equals(p.Name, preset.Name, StringComparison.OrdinalIgnoreCase));
            if (replaced >= 0)
                _presets[replaced] = preset;
            else
                _presets.Add(preset);

            Persist(replaced >= 0 ? replaced : _presets.Count - 1);
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            var index = PresetList.SelectedIndex;
            if (index < 0) return;
            // Selects the row above the removed one. When row 0 is removed, selection stays at 0,
            // which Refresh clamps to -1 if the list is now empty.
            _presets.RemoveAt(index);
            Persist(Math.Max(0, index - 1));
        }

        private void MoveUp_Click(object sender, RoutedEventArgs e)
        {
            var index = PresetList.SelectedIndex;
            if (index <= 0) return;

            // order is the slot order, so moving a row changes which Format Preset command runs it
            (_presets[index - 1], _presets[index]) = (_presets[index], _presets[index - 1]);
            Persist(index - 1);
        }

        private void Persist(int select)
        {
            // Reloads the settings so that only the presets are written over and the other stored
            // values are kept. Clones stop later edits to _presets from reaching the saved object.
            var settings = EvraTorSettings.Load();
            settings.FormatPresets = _presets.ConvertAll(p => p.Clone());
            settings.Save();
            Refresh(select);
        }

        // ---- run --------------------------------------------------------------

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            var preset = Current();
            if (preset.IsEmpty) return;

            // Chosen is the state of the controls, not the list entry, so a preset that was run
            // without saving keeps the typed name.
            Chosen = preset;
            DialogResult = true;
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private sealed class Row
        {
            private readonly int _index;

            /// <summary>
            /// The index is captured when the rows are built; Refresh rebuilds every row after each
            /// change, so the slot labels follow the list order.
            /// </summary>
            public Row(FormatPreset preset, int index)
            {
                _index = index;
                Preset = preset;
            }

            public FormatPreset Preset { get; }

            public string Name => Preset.Name;

            /// <summary>The command slot this preset is bound to — empty past the fixed slots.</summary>
            public string Slot => _index >= FormatWithCommand.PresetSlots
                ? ""
                : $"Preset {_index + 1}";
        }
    }
}
