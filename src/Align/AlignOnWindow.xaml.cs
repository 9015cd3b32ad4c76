/*
 * A small WPF dialog for choosing the token to align on: the user types it or picks a preset, and
 * the text box and preset list keep each other in step. Enter or a double-click commits, with
 * Shift asking for every occurrence; Escape or clicking outside dismisses. The last committed
 * token lives in a static field and pre-fills the box each time a new window opens. Commit and
 * CloseOnce share the _closing flag, so the close that a commit or Escape starts isn't repeated by
 * the Deactivated event it sets off. Callers read Token and EveryOccurrence afterwards; Token
 * stays null unless Commit ran.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace EvraTor.Align
{
    public partial class AlignOnWindow : Window
    {
        private static readonly Preset[] Presets =
        {
            new Preset("AS", "column and table aliases"),
            new Preset("=", "comparisons and assignments"),
            new Preset("ON", "join conditions"),
            new Preset("--", "trailing comments"),
            new Preset(",", "list separators"),
            new Preset("THEN", "CASE branches"),
        };

        /// <summary>
        /// Static, so it outlives each window; only Commit writes it, always with a trimmed,
        /// non-empty token.
        /// </summary>
        private static string _lastToken = "AS";
        private bool _closing;
        /// <summary>
        /// Set while the selection handler writes the text box, so TextChanged doesn't re-derive
        /// the selection from text it just received.
        /// </summary>
        private bool _picking;

        internal AlignOnWindow()
        {
            InitializeComponent();
            PresetList.ItemsSource = Presets;
            TokenBox.Text = _lastToken;
            // Focus and select-all wait until the window is loaded, so the first keystroke
            // replaces the remembered token.
            Loaded += (s, e) =>
            {
                Activate();
                TokenBox.Focus();
                Keyboard.Focus(TokenBox);
                TokenBox.SelectAll();
            };
        }

        /// <summary>The chosen token, or null when the window was dismissed.</summary>
        internal string Token { get; private set; }

        /// <summary>True when Shift-commit asked for every occurrence, not just the first.</summary>
        internal bool EveryOccurrence { get; private set; }

        protected override void OnSourceInitialized(EventArgs e)
        {
            // keep the dialog above the SSMS window instead of behind it or in the taskbar
            base.OnSourceInitialized(e);
            try
            {
                // The shell service is only queried on the main thread; elsewhere the dialog
                // simply opens without an owner.
                if (!ThreadHelper.CheckAccess())
                    return;
                if (!(Package.GetGlobalService(typeof(SVsUIShell)) is IVsUIShell shell))
                    return;
                // A non-zero HRESULT or a zero handle means there is no owner to attach.
                if (shell.GetDialogOwnerHwnd(out IntPtr hwnd) != 0 || hwnd == IntPtr.Zero)
                    return;
                new WindowInteropHelper(this).Owner = hwnd;
            }
            catch
            {
                // ownership is cosmetic; never block the dialog over it
            }
        }

        private void TokenBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_picking)
                return;
            // keep the highlight on the preset matching what is typed, if any
            string typed = TokenBox.Text.Trim();
            // FirstOrDefault gives null when nothing matches, which clears the highlight; typing
            // "on" highlights the ON preset.
            PresetList.SelectedItem = Presets.FirstOrDefault(p =>
                string.Equals(p.Token, typed, StringComparison.OrdinalIgnoreCase));
        }

        private void TokenBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Return:
                    // Holding Shift with Enter commits for every occurrence instead of only the
                    // first.
                    Commit(TokenBox.Text, (Keyboard.Modifiers & ModifierKeys.Shift) != 0);
                    e.Handled = true;
                    break;
                case Key.Escape:
                    CloseOnce();
                    e.Handled = true;
                    break;
                case Key.Up:
                    Move(-1);
                    e.Handled = true;
                    break;
                case Key.Down:
                    Move(+1);
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// The target index is clamped to the list, so Up on the first item and Down on the last
        /// leave the selection where it is.
        /// </summary>
        private void Move(int delta)
        {
            // with nothing selected, Down lands on the first item and Up on the last
            int start = PresetList.SelectedIndex < 0
                ? (delta > 0 ? 0 : Presets.Length - 1)
                : PresetList.SelectedIndex + delta;
            PresetList.SelectedIndex = Math.Max(0, Math.Min(Presets.Length - 1, start));
        }

        private void PresetList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Skips when the selection was cleared or already equals the typed text, so typing
            // "as" keeps the user's casing rather than being rewritten to "AS".
            if (!(PresetList.SelectedItem is Preset preset) ||
                string.Equals(TokenBox.Text.Trim(), preset.Token, StringComparison.OrdinalIgnoreCase))
                return;
            _picking = true;
            TokenBox.Text = preset.Token;
            TokenBox.SelectAll();
            _picking = false;
        }

        private void PresetList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (PresetList.SelectedItem is Preset preset)
                Commit(preset.Token, (Keyboard.Modifiers & ModifierKeys.Shift) != 0);
        }

        private void Commit(string token, bool everyOccurrence)
        {
            token = token?.Trim();
            // Blank input leaves the window open, and a second commit after closing has begun is
            // ignored.
            if (string.IsNullOrEmpty(token) || _closing)
                return;
            Token = _lastToken = token;
            EveryOccurrence = everyOccurrence;
            // Raised before DialogResult, because closing deactivates the window and
            // Window_Deactivated would otherwise call Close again.
            _closing = true;
            DialogResult = true;
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
            // clicking anywhere outside the window dismisses it, the way a context menu does
            CloseOnce();
        }

        /// <summary>
        /// The single path for dismissing without a result; Token stays null and the last token is
        /// left as it was.
        /// </summary>
        private void CloseOnce()
        {
            if (_closing)
                return;
            _closing = true; // suppress the deactivate close that follows
            Close();
        }

        internal sealed class Preset
        {
            public Preset(string token, string description)
            {
                Token = token;
                Description = description;
            }

            public string Token { get; }
            public string Description { get; }
        }
    }
}
