using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using EvraTor.SchemaCompare.Engine;

namespace EvraTor.SchemaCompare.UI
{
    /// <summary>
    /// The schema compare's own window content. It's bound by nothing:
    /// the two hosts differ (an SSMS tool window and a standalone window),
    /// so the view takes whatever a <see cref="ICompareHost"/> provides and
    /// the host is responsible for anything the view needs (an owner, a
    /// title, opening another window).
    /// </summary>
    public partial class SchemaCompareView : UserControl
    {
        private readonly ICompareHost _host;
        private readonly CompareSettings _settings;
        private readonly DispatcherTimer _optionsDebounce;

        private SchemaSet _left;
        private SchemaSet _right;
        private List<CompareItem> _items = new List<CompareItem>();
        private bool _busy;
        // Counts recompares, so only the latest one started writes its items to the list.
        private int _recompares;

        public SchemaCompareView()
        {
            // The view cannot work without a host, and ItemView.StatusBrush reads
            // CompareHost.Current again on every access. Set the host before constructing the
            // view, or construction fails here.
            _host = CompareHost.Current
                ?? throw new InvalidOperationException(
                    "CompareHost.Current must be set before the view is created.");
            _settings = _host.Settings;

            InitializeComponent();

            // The theme switch lives on this page, and only where the
            // host has its own theme to switch: in the standalone window
            // the host's custom dictionary trumps a default switch, so the
            // switch is taken away rather than shown broken. Follow SSMS
            // is the default, and a host that already follows it starts
            // with that card selected instead of picking a border theme.
            if (_host.HasThemeSwitch)
            {
                switch (_host.ThemeMode)
                {
                    case "light": ThemeLight.IsChecked = true; break;
                    case "dark":  ThemeDark.IsChecked = true; break;
                    // Any mode other than "light" or "dark", including null or an unknown value,
                    // selects the SSMS card.
                    default:      ThemeSsms.IsChecked = true; break;
                }
                ThemeSwitch.ToolTip = _host.ThemeSource;
            }
            else
            {
                ThemeSwitch.Visibility = Visibility.Collapsed;
            }

            // Themes can change while the page is open, and unlike a reopen
            // there's nothing makes the page re-create itself - so it listens
            // and re-reads the switch's tooltip and the list's brushes.
            EventHandler themeChanged = delegate
            {
                if (_host.HasThemeSwitch) ThemeSwitch.ToolTip = _host.ThemeSource;
                RefreshList((ObjectList.SelectedItem as ItemView)?.Key);
            };
            Loaded += delegate
            {
                // Loaded can fire more than once, for example when a tool window is re-parented.
                // Removing the handler before adding it keeps exactly one subscription, so a theme
                // change never refreshes the list twice.
                _host.ThemeChanged -= themeChanged;
                _host.ThemeChanged += themeChanged;
            };
            Unloaded += delegate
            {
                _host.ThemeChanged -= themeChanged;
                // Unloaded is one of the two points where page state is persisted. The other is
                // the host calling SaveState on close.
                SaveState();
            };

            // The options are bound per-control, but the host may hand
            // over the very settings object a previous page already used,
            // so the page binds to it rather than creating its own - its
            // CompareOptions object stays the one options property.
            OptionsHost.DataContext = _settings.Options;
            // These restore what SaveState wrote. ApplyOptionsPanel must run after OptionsToggle
            // is set, or the column width would not match the toggle.
            ShowIdentical.IsChecked = _settings.ShowIdentical;
            OriginalToggle.IsChecked = _settings.ShowOriginal;
            OptionsToggle.IsChecked = _settings.OptionsPanelOpen;
            ApplyOptionsPanel();

            // History newest first, as every editor in this area does it.
            LeftPath.ItemsSource = _settings.LeftHistory.ToList();
            RightPath.ItemsSource = _settings.RightHistory.ToList();
            // The newest history entry prefills each box. With no history the box starts empty.
            LeftPath.Text = _settings.LeftHistory.FirstOrDefault() ?? "";
            RightPath.Text = _settings.RightHistory.FirstOrDefault() ?? "";

            // A 250 ms quiet period follows the last option change. A burst of checkbox clicks
            // therefore costs one recompare, not one per click.
            _optionsDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _optionsDebounce.Tick += async delegate
            {
                // The timer is stopped first, so it fires once per burst rather than every 250 ms
                // while the recompare is awaited.
                _optionsDebounce.Stop();
                await RecompareAsync();
            };

            Diff.HunkChanged += delegate { UpdateHunkText(); };

            SetStatus("Choose two sources and press Compare. Each can be an export " +
                      "folder, a database project (.sqlproj or its folder), any folder " +
                      "of .sql files, or a SQL Server database.");
        }

        /// <summary>
        /// Points the left source at a path, without comparing.
        /// </summary>
        public void SetLeft(string path)
        {
            LeftPath.Text = path;
        }

        /// <summary>
        /// Sets both sources and immediately compares: what the "compare source"
        /// commands are for, and the nicest first impression of the feature.
        /// </summary>
        public void StartCompare(string left, string right)
        {
            LeftPath.Text = left;
            RightPath.Text = right;
            // This is fire-and-forget. CompareAsync catches its own exceptions and reports them in
            // the status line.
            CompareAsync();
        }

        /// <summary>
        /// The window nested dialogs parent to - the host window in both places
        /// this page is hosted (the SSMS tool window's own frame, and the
        /// standalone window).
        /// </summary>
        private Window OwnerWindow => Window.GetWindow(this);

        /// <summary>
        /// Flushes the page's state to the settings; called when the page is
        /// unloaded, and by the host when the window closes.
        /// </summary>
        public void SaveState()
        {
            _settings.ShowIdentical = ShowIdentical.IsChecked == true;
            _settings.ShowOriginal = OriginalToggle.IsChecked == true;
            _settings.OptionsPanelOpen = OptionsToggle.IsChecked == true;
            _settings.Save();
        }

        // ------------------------------------------------------------------
        // Compare flow.
        // ------------------------------------------------------------------

        private async void OnCompare(object sender, RoutedEventArgs e)
        {
            await CompareAsync();
        }

        private async Task CompareAsync()
        {
            // A compare already in flight swallows a second F5 or click, rather than starting
            // overlapping loads.
            if (_busy) return;

            // Trimming spaces and quotes lets a path pasted as "C:\x y" still be found.
            string leftPath = LeftPath.Text?.Trim().Trim('"');
            string rightPath = RightPath.Text?.Trim().Trim('"');
            if (string.IsNullOrEmpty(leftPath) || string.IsNullOrEmpty(rightPath))
            {
                SetStatus("Choose a left and a right source first.");
                return;
            }

            // This short-circuits: if the left side is cancelled or fails, the right side's
            // connection is never prepared and no prompt appears for it.
            if (!PrepareSide(leftPath, out string leftConnection)
                || !PrepareSide(rightPath, out string rightConnection))
                return;

            SetBusy(true);
            try
            {
                Stopwatch started = Stopwatch.StartNew();
                // Both sides start loading before either is awaited, so the two
                // loads run side by side.
                Task<SchemaSet> leftLoad = LoadSource(leftPath, leftConnection, "Left",
                    message => Dispatcher.BeginInvoke(new Action(() => SetStatus(message))));
                Task<SchemaSet> rightLoad = LoadSource(rightPath, rightConnection, "Right",
                    message => Dispatcher.BeginInvoke(new Action(() => SetStatus(message))));
                // Both sides are kept only once both loaded, so a failed side leaves the old pair.
                (_left, _right) = (await leftLoad, await rightLoad);

                // History is only updated after both sides loaded. A path that failed to load is
                // never remembered.
                CompareSettings.Remember(_settings.LeftHistory, leftPath);
                CompareSettings.Remember(_settings.RightHistory, rightPath);
                LeftPath.ItemsSource = _settings.LeftHistory.ToList();
                RightPath.ItemsSource = _settings.RightHistory.ToList();
                LeftPath.Text = leftPath;
                RightPath.Text = rightPath;
                _settings.Save();

                LeftInfo.Text = Describe(_left);
                RightInfo.Text = Describe(_right);
                LeftInfo.ToolTip = Warnings(_left);
                RightInfo.ToolTip = Warnings(_right);

                // fromCompare keeps the "Applying options…" text from replacing Compare's own
                // status. The summary is written just below instead.
                await RecompareAsync(fromCompare: true);
                SetStatus($"Compared in {started.Elapsed.TotalSeconds:0.0} s. {Summary()}" +
                          WarningSummary());
                return;
            }
            catch (Exception ex)
            {
                SetStatus("Couldn't compare: " + ex.Message);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Dispatches a path to the loader its kind needs: a database through its
        /// connection, anything else through the object extractor. Off the UI
        /// thread in every case.
        /// </summary>
        private static Task<SchemaSet> LoadSource(string path, string connectionString,
            string side, Action<string> progress)
        {
            // A null connection string is PrepareSide's signal that the path is not a database.
            if (connectionString == null)
                return Task.Run(() => ObjectExtractor.Load(path, progress));
            return Task.Run(() => DatabaseSide.Load(path, connectionString, side, progress));
        }

        /// <summary>
        /// Settles a side's connection before anything slow runs for it: a path
        /// that isn't a database needs none, and a database goes through the
        /// host's preparation first. Returns whether the compare should
        /// continue - false both when it was cancelled and when it failed
        /// (which already says so).
        /// </summary>
        private bool PrepareSide(string path, out string connectionString)
        {
            connectionString = null;
            // A non-database path needs no preparation, and its connection stays null.
            if (!DatabaseSide.IsDatabase(path))
                return true;
            if (!DatabaseSide.TryParse(path, out string database, out string server))
            {
                SetStatus("'" + path + "' isn't a database: use mssql://server/database.");
                return false;
            }
            if (!_host.PrepareDatabase(OwnerWindow, path, database, out string failure))
            {
                // The host returns a null failure for a user cancel and a message for a real
                // error.
                SetStatus(failure ?? "Compare cancelled.");
                return false;
            }
            connectionString = _host.ConnectionStringFor(database, server);
            return true;
        }

        private async Task RecompareAsync(bool fromCompare = false)
        {
            if (_left == null || _right == null) return;
            // The options are cloned and both sets are copied to locals. An option edit or a swap
            // made while the background compare runs cannot change the inputs mid-run.
            CompareOptions options = _settings.Options.Clone();
            SchemaSet left = _left, right = _right;

            // Remember the selection's identity key and restore it after:
            // toggling an option shouldn't dump the user back to the top.
            string selectedKey = (ObjectList.SelectedItem as ItemView)?.Item.Left?.Key
                ?? (ObjectList.SelectedItem as ItemView)?.Item.Right?.Key;

            // Only the option-driven pass says so - on the first, Compare's own
            // wording is still on the page and describes the same work.
            if (!fromCompare)
                SetStatus("Applying options…");

            // Comparing is the expensive part, too much for an option
            // toggle's debounce to wait on the UI thread with.
            int run = ++_recompares;
            List<CompareItem> items = await Task.Run(() => SchemaComparer.Compare(left, right, options));
            if (run != _recompares) return;
            _items = items;

            // Scripting stays disabled until the first comparison has produced items.
            ScriptButton.IsEnabled = true;
            RefreshList(selectedKey);
            if (!fromCompare)
                SetStatus(Summary() + WarningSummary());
        }

        private static string Describe(SchemaSet set)
        {
            string kind = set.Kind == SourceKind.Export ? "Export"
                        : set.Kind == SourceKind.DatabaseProject ? "Database project"
                        : set.Kind == SourceKind.Database ? "Database (scripted just now)"
                        : "Folder";
            // For example, 12 files holding 340 objects with one warning reads "Export · 12 files
            // · 340 objects · ⚠ 1 warning (hover)".
            string text = $"{kind} · {set.FileCount} files · {set.Objects.Count} objects";
            if (set.Warnings.Count > 0)
                text += $" · ⚠ {set.Warnings.Count} warning{(set.Warnings.Count == 1 ? "" : "s")} (hover)";
            return text;
        }

        /// <summary>
        /// The tooltip is capped at 40 lines. With 45 warnings it shows the first 40 and then "…
        /// and 5 more". With no warnings it returns null, so no tooltip appears.
        /// </summary>
        private static string Warnings(SchemaSet set)
            => set.Warnings.Count == 0 ? null
               : string.Join(Environment.NewLine, set.Warnings.Take(40)) +
                 (set.Warnings.Count > 40
                      ? $"{Environment.NewLine}… and {set.Warnings.Count - 40} more" : "");

        private string Summary()
            => $"{CountOf(CompareStatus.Different)} different, " +
               $"{CountOf(CompareStatus.LeftOnly)} only on the left, " +
               $"{CountOf(CompareStatus.RightOnly)} only on the right, " +
               $"{CountOf(CompareStatus.Identical)} identical.";

        /// <summary>
        /// Counts are taken over all compared items. Status filters and the search box do not
        /// affect them.
        /// </summary>
        private int CountOf(CompareStatus status) => _items.Count(i => i.Status == status);

        private string WarningSummary()
        {
            int warnings = (_left?.Warnings.Count ?? 0) + (_right?.Warnings.Count ?? 0);
            return warnings == 0 ? ""
                 : $" {warnings} warning{(warnings == 1 ? "" : "s")}: hover the source line under each path.";
        }

        private void SetBusy(bool busy)
        {
            _busy = busy;
            CompareButton.IsEnabled = !busy;
            EvraTor.Theme.StatusFooter.SetBusy(StatusText, busy);
            // AppStarting shows that the page still responds while busy. Null returns the cursor
            // to the inherited one.
            Cursor = busy ? System.Windows.Input.Cursors.AppStarting : null;
        }

        private void SetStatus(string text) => StatusText.Text = text;

        // ------------------------------------------------------------------
        // List.
        // ------------------------------------------------------------------

        private void OnFilterChanged(object sender, RoutedEventArgs e)
        {
            RefreshList((ObjectList.SelectedItem as ItemView)?.Key);
        }

        private bool StatusShown(CompareStatus status)
        {
            switch (status)
            {
                case CompareStatus.Different: return ShowDifferent.IsChecked == true;
                case CompareStatus.LeftOnly: return ShowLeftOnly.IsChecked == true;
                case CompareStatus.RightOnly: return ShowRightOnly.IsChecked == true;
                default: return ShowIdentical.IsChecked == true;
            }
        }

        private void RefreshList(string selectedKey)
        {
            // The checkbox labels always show totals, even for statuses that are currently hidden.
            CountDifferent.Text = "Different (" + CountOf(CompareStatus.Different) + ")";
            CountLeftOnly.Text = "Left only (" + CountOf(CompareStatus.LeftOnly) + ")";
            CountRightOnly.Text = "Right only (" + CountOf(CompareStatus.RightOnly) + ")";
            CountIdentical.Text = "Identical (" + CountOf(CompareStatus.Identical) + ")";

            string search = SearchBox.Text?.Trim() ?? "";
            // An empty search matches everything. Otherwise the text matches case-insensitively
            // anywhere in the display name or the type's name.
            var visible = _items
                .Where(i => StatusShown(i.Status))
                .Where(i => search.Length == 0 ||
                            i.DisplayName.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0 ||
                            i.Type.ToString().IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)
                .Select(i => new ItemView(i))
                .ToList();
            ObjectList.ItemsSource = visible;

            // The previous object is found again by its key rather than by reference, because
            // every refresh builds new ItemView instances.
            ItemView selected = selectedKey == null ? null
                : visible.FirstOrDefault(v => v.Key == selectedKey);
            if (selected != null)
            {
                ObjectList.SelectedItem = selected;
                ObjectList.ScrollIntoView(selected);
                // ShowSelected is called explicitly so the diff is redrawn with current texts and
                // brushes, even when the selection change alone would not cause it.
                ShowSelected();
            }
            else if (visible.Count > 0)
            {
                // Selecting index 0 raises SelectionChanged, and OnObjectSelected then draws the
                // diff, so no explicit call is needed here.
                ObjectList.SelectedIndex = 0;    // raises SelectionChanged
            }
            else
            {
                // With an empty list, this clears the header, the file names and the diff.
                ShowSelected();                  // nothing to show
            }
        }

        private void OnObjectSelected(object sender, SelectionChangedEventArgs e)
        {
            ShowSelected();
        }

        private void ShowSelected()
        {
            ItemView view = ObjectList.SelectedItem as ItemView;
            if (view == null)
            {
                ObjectTitle.Text = ObjectType.Text = "";
                StatusChip.Visibility = Visibility.Collapsed;
                LeftFiles.Text = RightFiles.Text = "";
                ScriptObjectButton.IsEnabled = false;
                Diff.Clear();
                return;
            }

            CompareItem item = view.Item;
            // Scripting an identical object would produce nothing, so its button stays off.
            ScriptObjectButton.IsEnabled = item.Status != CompareStatus.Identical;
            ObjectType.Text = item.Type.ToString();
            ObjectTitle.Text = item.DisplayName;

            // The chip reads the item's status brush (themed per host) at
            // 18% opacity.
            Color tint = (view.StatusBrush as SolidColorBrush)?.Color ?? Colors.Gray;
            // An alpha of 46 out of 255 is about 18%. The chip tints the status colour while its
            // text keeps the full colour.
            StatusChip.Background = new SolidColorBrush(Color.FromArgb(46, tint.R, tint.G, tint.B));
            StatusChipText.Foreground = view.StatusBrush;
            StatusChipText.Text = view.StatusText;
            StatusChip.Visibility = Visibility.Visible;

            // A missing side shows a placeholder rather than an empty line, so "not on this side"
            // is visible at a glance.
            LeftFiles.Text = Files(item.Left, _left) ?? "(not on the left)";
            RightFiles.Text = Files(item.Right, _right) ?? "(not on the right)";
            LeftFiles.ToolTip = item.Left == null ? null : string.Join(Environment.NewLine, item.Left.Files);
            RightFiles.ToolTip = item.Right == null ? null : string.Join(Environment.NewLine, item.Right.Files);

            CompareOptions options = _settings.Options;
            if (OriginalToggle.IsChecked == true)
            {
                Diff.Show(Normalizer.Raw(item.Left), Normalizer.Raw(item.Right),
                          options.IgnoreCase, options.IgnoreWhitespace);
            }
            else
            {
                // The option-normalised texts: the "normalised" view shows the
                // differences that will actually be generated, not the source.
                Diff.Show(item.LeftText, item.RightText,
                          options.IgnoreCase, options.IgnoreWhitespace);
            }
        }

        private static string Files(SchemaObject obj, SchemaSet set)
        {
            if (obj == null) return null;
            var distinct = obj.Statements
                .Select(s => s.RelativePath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // File paths are deduplicated case-insensitively. An object spread over three files
            // reads "first.sql (+2 more)", and the tooltip lists every file.
            if (distinct.Count == 1) return distinct[0];
            return $"{distinct[0]} (+{distinct.Count - 1} more)";
        }

        private void UpdateHunkText()
        {
            int count = Diff.HunkCount;
            // Before any hunk is current, CurrentHunk is below zero. Max then shows "Difference 1
            // of n" rather than "0 of n".
            HunkText.Text = Diff.Diff == null ? ""
                          : count == 0 ? "No differences shown"
                          : $"Difference {Math.Max(Diff.CurrentHunk + 1, 1)} of {count}";
        }

        // ------------------------------------------------------------------
        // Navigation commands and the rest of the buttons.
        // ------------------------------------------------------------------

        private void OnNextDifference(object sender, RoutedEventArgs e)
        {
            // F8 walks through the hunks and, at the last one or when there are none, moves on to
            // the next object. Repeated presses therefore cover every difference in the list.
            if (Diff.HunkCount > 0 && Diff.CurrentHunk < Diff.HunkCount - 1)
                Diff.NextHunk();
            else
                OnNextObject(sender, e);
        }

        /// <summary>
        /// Going backward stays within the current object and never steps to the previous one.
        /// </summary>
        private void OnPreviousDifference(object sender, RoutedEventArgs e) => Diff.PreviousHunk();

        private void OnNextObject(object sender, RoutedEventArgs e)
        {
            // The end of the list is a stop, not a wrap. ScrollIntoView still runs, so the current
            // row is brought back into view.
            if (ObjectList.SelectedIndex < ObjectList.Items.Count - 1)
                ObjectList.SelectedIndex++;
            ObjectList.ScrollIntoView(ObjectList.SelectedItem);
        }

        private void OnPreviousObject(object sender, RoutedEventArgs e)
        {
            if (ObjectList.SelectedIndex > 0)
                ObjectList.SelectedIndex--;
            ObjectList.ScrollIntoView(ObjectList.SelectedItem);
        }

        private void OnViewModeChanged(object sender, RoutedEventArgs e) => ShowSelected();

        private void OnOptionChanged(object sender, RoutedEventArgs e)
        {
            // Restarting the timer on every change means the recompare waits for 250 ms of quiet
            // after the last change.
            _optionsDebounce.Stop();
            _optionsDebounce.Start();
        }

        /// <summary>
        /// The exclusion boxes report on LostFocus, so typing in them never triggers a recompare
        /// per keystroke.
        /// </summary>
        private void OnOptionTextChanged(object sender, RoutedEventArgs e)
        {
            OnOptionChanged(sender, e);
        }

        private async void OnResetOptions(object sender, RoutedEventArgs e)
        {
            // Reset replaces the options object. Rebinding points the checkboxes and text boxes at
            // the new defaults, and the recompare applies them at once without the debounce.
            _settings.Options = new CompareOptions();
            OptionsHost.DataContext = _settings.Options;
            await RecompareAsync();
        }

        private void OnOptionsToggled(object sender, RoutedEventArgs e) => ApplyOptionsPanel();

        private void OnThemeChosen(object sender, RoutedEventArgs e)
        {
            // RadioButton.Checked fires all through InitializeComponent, before
            // the host's switch exists and before a persisted choice is applied.
            if (!IsInitialized || !_host.HasThemeSwitch) return;
            string mode = ReferenceEquals(sender, ThemeLight) ? "light"
                        : ReferenceEquals(sender, ThemeDark) ? "dark"
                        : "ssms";
            // Setting the mode only when it changes avoids a theme-changed round trip when the
            // host's own value is re-checked.
            if (mode != _host.ThemeMode)
                _host.ThemeMode = mode;
        }

        private void ApplyOptionsPanel()
        {
            bool open = OptionsToggle.IsChecked == true;
            OptionsPanel.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            // The options column is zero-width when closed. Collapsing the panel alone would still
            // leave its column taking space.
            OptionsColumn.Width = open ? new GridLength(310) : new GridLength(0);
        }

        private void OnBrowseLeft(object sender, RoutedEventArgs e) => Browse(LeftPath);

        private void OnBrowseRight(object sender, RoutedEventArgs e) => Browse(RightPath);

        private void Browse(ComboBox target)
        {
            // The dialog starts at the current path's folder (a file's own
            // folder for a file). A database is no folder at all.
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.Description = "Choose an export folder, a database project "
                                   + "folder, or a folder of .sql files";
                dialog.ShowNewFolderButton = false;
                // Probing the typed path can throw on malformed text. The catch falls back to the
                // dialog's default start folder.
                try
                {
                    string current = target.Text?.Trim().Trim('"');
                    // A database reference is never looked up on disk.
                    if (!string.IsNullOrEmpty(current) && !DatabaseSide.IsDatabase(current))
                    {
                        string folder = Directory.Exists(current) ? current
                                      : File.Exists(current) ? Path.GetDirectoryName(current)
                                      : null;
                        if (folder != null && Directory.Exists(folder))
                            dialog.SelectedPath = folder;
                    }
                }
                catch { }

                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    target.Text = dialog.SelectedPath;
            }
        }

        private void OnDatabaseLeft(object sender, RoutedEventArgs e)
            => ChooseDatabase(LeftPath);

        private void OnDatabaseRight(object sender, RoutedEventArgs e)
            => ChooseDatabase(RightPath);

        /// <summary>
        /// Fills the path box with a database's mssql:// reference. The clicked
        /// box, when it already names a database, or else the other box is
        /// handed to the host as the starting point.
        /// </summary>
        private void ChooseDatabase(ComboBox target)
        {
            // The clicked box's own text is passed when it is already a database reference.
            // Otherwise the other box's text is passed, so the chooser can start from the other
            // side's server.
            string startFrom = DatabaseSide.IsDatabase(target.Text)
                ? target.Text
                : (ReferenceEquals(target, LeftPath) ? RightPath : LeftPath).Text;
            string chosen = _host.ChooseDatabase(OwnerWindow, startFrom);
            if (chosen != null)
                target.Text = chosen;
        }

        private void OnSwap(object sender, RoutedEventArgs e)
        {
            string tmp = RightPath.Text;
            RightPath.Text = LeftPath.Text;
            LeftPath.Text = tmp;
            (_left, _right) = (_right, _left);
            (LeftInfo.Text, RightInfo.Text) = (RightInfo.Text, LeftInfo.Text);
            (LeftInfo.ToolTip, RightInfo.ToolTip) = (RightInfo.ToolTip, LeftInfo.ToolTip);
            // The discard is deliberate. RecompareAsync returns at once when either side is not
            // loaded yet.
            _ = RecompareAsync();
        }

        // ------------------------------------------------------------------
        // File actions and scripting.
        // ------------------------------------------------------------------

        private void OnOpenLeftFile(object sender, RoutedEventArgs e)
            => OpenFile((ObjectList.SelectedItem as ItemView)?.Item.Left);

        private void OnOpenRightFile(object sender, RoutedEventArgs e)
            => OpenFile((ObjectList.SelectedItem as ItemView)?.Item.Right);

        private void OpenFile(SchemaObject obj)
        {
            string path = obj?.Files.FirstOrDefault();
            // Only an object's first file is opened. A file that no longer exists on disk is
            // skipped without any message.
            if (path == null || !File.Exists(path)) return;
            try
            {
                _host.OpenFile(path);
            }
            catch (Exception ex)
            {
                SetStatus("Couldn't open " + path + ": " + ex.Message);
            }
        }

        private void OnScriptChanges(object sender, RoutedEventArgs e)
        {
            // The scripted set is what the list currently shows, differences
            // only: identical objects in the list don't come along.
            var changed = ((IEnumerable<ItemView>)(ObjectList.ItemsSource ?? Array.Empty<ItemView>()))
                .Select(v => v.Item)
                .Where(i => i.Status != CompareStatus.Identical)
                .ToList();
            if (changed.Count == 0)
            {
                SetStatus("No differences in the list to script.");
                return;
            }
            // For example, when the list shows 5 of 12 differences, the scope reads "the 5
            // differences shown in the list (of 12)". When all 12 are shown, it reads "all 12
            // differences".
            string scope = changed.Count == _items.Count(i => i.Status != CompareStatus.Identical)
                ? $"all {changed.Count} differences"
                : $"the {changed.Count} differences shown in the list (of " +
                  $"{_items.Count(i => i.Status != CompareStatus.Identical)})";
            OpenScript(changed, scope);
        }

        private void OnScriptObject(object sender, RoutedEventArgs e)
        {
            ItemView view = ObjectList.SelectedItem as ItemView;
            if (view == null) return;
            if (view.Item.Status == CompareStatus.Identical)
            {
                SetStatus(view.Item.DisplayName + " is identical: nothing to script.");
                return;
            }
            OpenScript(new List<CompareItem> { view.Item }, $"{view.Item.Type} {view.Item.DisplayName} only");
        }

        private void OpenScript(List<CompareItem> items, string scope)
        {
            if (_left == null || _right == null) return;
            // The script window gets its own copy of the options. Later changes on this page do
            // not alter a script already open.
            new ScriptWindow(items, _left, _right, _settings.Options.Clone(), _settings,
                             LeftPath.Text, RightPath.Text, scope)
            {
                Owner = OwnerWindow
            }.Show();
        }

        private void OnCopyName(object sender, RoutedEventArgs e)
        {
            ItemView view = ObjectList.SelectedItem as ItemView;
            if (view != null)
                Clipboard.SetText(view.Item.DisplayName);
        }

        /// <summary>
        /// Ignore Object: add this object to the options' exclusion box and
        /// recompare. The box takes Type:Name lines, so a hand edit elsewhere
        /// survives - this only appends.
        /// </summary>
        private async void OnExcludeObject(object sender, RoutedEventArgs e)
        {
            ItemView view = ObjectList.SelectedItem as ItemView;
            if (view == null) return;

            // This line uses the same Type:Name form the exclusion box documents.
            string line = view.Item.Type + ":" + view.Item.DisplayName;
            CompareOptions options = _settings.Options;
            // Existing exclusions are kept and the new line is appended after trimming trailing
            // blank lines, so the box never gains empty entries.
            options.ExcludeObjects = string.IsNullOrWhiteSpace(options.ExcludeObjects)
                ? line
                : options.ExcludeObjects.TrimEnd() + Environment.NewLine + line;

            // A rebind lets the options' boxes pick up the changed value.
            OptionsHost.DataContext = null;
            // Setting DataContext to the same instance would not refresh the bindings. Going
            // through null forces the boxes to re-read ExcludeObjects.
            OptionsHost.DataContext = options;

            await RecompareAsync();
        }

        /// <summary>Item view for the object list.</summary>
        private sealed class ItemView
        {
            public ItemView(CompareItem item)
            {
                Item = item;
            }

            public CompareItem Item { get; }
            /// <summary>
            /// The left key is preferred, with the right key as the fallback. This matches how
            /// RecompareAsync picks the selection key, so restoring the selection finds the same
            /// object.
            /// </summary>
            public string Key => (Item.Left ?? Item.Right)?.Key;
            public string Name => Item.DisplayName;
            public string TypeText => Item.Type.ToString();
            public string Glyph => Item.Status switch
            {
                CompareStatus.Different => "≠",
                CompareStatus.LeftOnly => "◀",
                CompareStatus.RightOnly => "▶",
                _ => "="
            };
            public string StatusText => Item.Status switch
            {
                CompareStatus.Different => "different",
                CompareStatus.LeftOnly => "only on the left",
                CompareStatus.RightOnly => "only on the right",
                _ => "identical"
            };
            // Warm for change, cool for identity.
            public System.Windows.Media.Brush StatusBrush => CompareHost.Current.GetBrush(Item.Status switch
            {
                CompareStatus.Different => "SqlxWarn",
                CompareStatus.LeftOnly => "SqlxBad",
                CompareStatus.RightOnly => "SqlxGood",
                _ => "SqlxTextMuted"
            });
        }
    }
}
