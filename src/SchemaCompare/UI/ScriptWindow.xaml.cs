/*
 * Shows the change script for the chosen compare items and writes it again whenever the direction,
 * drops or transaction choice changes. The constructor restores the three choices from the shared
 * CompareSettings, sets _ready, and then writes the first script. OnChoiceChanged stores each
 * choice back, saves the settings and regenerates. Generate passes the current boxes and the two
 * side names to ChangeScripter and shows the text with a count summary. The text can be copied or
 * saved to a .sql file, and the last folder saved to is remembered in the same settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using EvraTor.SchemaCompare.Engine;
using Microsoft.Win32;

namespace EvraTor.SchemaCompare.UI
{
    /// <summary>
    /// The change script for the chosen differences, written again whenever a choice changes;
    /// the choices are remembered in the compare's settings.
    /// </summary>
    public partial class ScriptWindow : Window
    {
        private readonly List<CompareItem> _items;
        private readonly SchemaSet _left, _right;
        private readonly CompareOptions _options;
        private readonly CompareSettings _settings;
        private readonly string _leftName, _rightName, _scope;
        /// <summary>
        /// False until the constructor has restored all three choices; only OnChoiceChanged reads
        /// it.
        /// </summary>
        private readonly bool _ready;

        public ScriptWindow(List<CompareItem> items, SchemaSet left, SchemaSet right, CompareOptions options,
                            CompareSettings settings, string leftName, string rightName, string scope)
        {
            InitializeComponent();
            (_items, _left, _right, _options, _settings) = (items, left, right, options, settings);
            (_leftName, _rightName, _scope) = (leftName, rightName, scope);
            Title = "Change script - " + scope;

            (settings.ScriptLeftToRight ? LeftToRight : RightToLeft).IsChecked = true;
            IncludeDrops.IsChecked = settings.ScriptIncludeDrops;
            UseTransaction.IsChecked = settings.ScriptUseTransaction;
            _ready = true;
            // Called directly because every box event raised before _ready was ignored, so no
            // script exists yet.
            Generate();
        }

        private void OnChoiceChanged(object sender, RoutedEventArgs e)
        {
            // The boxes fire while the constructor sets them; the script is written once they are all set.
            if (!_ready) return;
            // IsChecked is a nullable bool, so comparing with true turns both false and null into
            // false.
            _settings.ScriptLeftToRight = LeftToRight.IsChecked == true;
            _settings.ScriptIncludeDrops = IncludeDrops.IsChecked == true;
            _settings.ScriptUseTransaction = UseTransaction.IsChecked == true;
            // Saved on each change rather than when the window closes.
            _settings.Save();
            Generate();
        }

        private void Generate()
        {
            // The direction is read from LeftToRight alone; any state other than checked means
            // right to left.
            ChangeScript script = ChangeScripter.Generate(_items, _left, _right, _options, new ScriptOptions
            {
                LeftToRight = LeftToRight.IsChecked == true,
                IncludeDrops = IncludeDrops.IsChecked == true,
                UseTransaction = UseTransaction.IsChecked == true,
                LeftName = _leftName,
                RightName = _rightName
            });
            ScriptText.Text = script.Text;
            // Example: 2 created, 1 altered, 0 dropped and no warnings give "scope: 2 to create, 1
            // to change, 0 to drop."; any warnings replace the final full stop with a warning
            // count.
            Summary.Text = $"{_scope}: {script.Created} to create, {script.Altered} to change, {script.Dropped} to drop"
                           + (script.Warnings.Count > 0 ? $", {script.Warnings.Count} warning(s) in the script." : ".");
        }

        private void OnCopy(object sender, RoutedEventArgs e) => Clipboard.SetText(ScriptText.Text);

        private void OnSave(object sender, RoutedEventArgs e)
        {
            // The file name is stamped with local time to the second. The saved folder is used
            // only while it still exists, and otherwise the dialog picks its own start.
            var dialog = new SaveFileDialog
            {
                Title = "Save change script",
                Filter = "SQL script (*.sql)|*.sql",
                DefaultExt = ".sql",
                FileName = $"ChangeScript_{DateTime.Now:yyyyMMdd_HHmmss}.sql",
                InitialDirectory = Directory.Exists(_settings.ScriptFolder) ? _settings.ScriptFolder : ""
            };
            // Cancelling yields false or null, and nothing is written.
            if (dialog.ShowDialog(this) != true) return;
            try
            {
                File.WriteAllText(dialog.FileName, ScriptText.Text);
                // The folder is remembered only after the write succeeded, since a failed write
                // jumps straight to the catch.
                _settings.ScriptFolder = Path.GetDirectoryName(dialog.FileName);
                _settings.Save();
                Summary.Text = "Saved to " + dialog.FileName;
            }
            catch (Exception ex)
            {
                // Any write failure is reported, and the window stays open with the script intact.
                MessageBox.Show(this, "Could not save the script: " + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void OnClose(object sender, RoutedEventArgs e) => Close();
    }
}
