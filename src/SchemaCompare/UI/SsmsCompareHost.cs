/*
 * Implements ICompareHost for running the schema compare inside SSMS. Every database side is
 * reached through a server for which Object Explorer holds a connection string. PrepareDatabase
 * only checks that such a server exists, ConnectionStringFor reuses its connection string with
 * another catalog, and ChooseDatabase lists the online databases of all connected servers in a
 * small picker. Settings load on first use and are cached. Brushes come from the application
 * resources with a fixed fallback table, and SSMS theme changes are passed on through
 * ThemeChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DTE = EnvDTE.DTE;
using EvraTor.Diagnostics;
using EvraTor.ScriptCast;
using Microsoft.Data.SqlClient;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Shell;

namespace EvraTor.SchemaCompare.UI
{
    /// <summary>
    /// The compare view's host inside SSMS: databases are reached through the servers connected
    /// in Object Explorer, files open in SSMS, and the colours follow SSMS's theme.
    /// </summary>
    internal sealed class SsmsCompareHost : ICompareHost
    {
        /// <summary>
        /// Fallback colours for keys the application resources lack; any key not listed here gets
        /// gray.
        /// </summary>
        private static readonly Dictionary<string, Color> Defaults = new Dictionary<string, Color>
        {
            ["SqlxWarn"] = Colors.DarkOrange,
            ["SqlxBad"] = Colors.IndianRed,
            ["SqlxGood"] = Colors.SeaGreen,
            ["SqlxTextMuted"] = Colors.Gray,
        };

        private CompareSettings _settings;

        public SsmsCompareHost()
        {
            // Passes on every SSMS theme change as a ThemeChanged with empty args.
            VSColorTheme.ThemeChanged += _ => ThemeChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Loaded on the first read and then reused, so all callers share one instance and see each
        /// other's changes.
        /// </summary>
        public CompareSettings Settings => _settings ?? (_settings = CompareSettings.Load<CompareSettings>());

        /// <summary>SSMS's own theme is the only one, so there is nothing to switch.</summary>
        public bool HasThemeSwitch => false;

        public string ThemeMode { get; set; } = "ssms";

        public string ThemeSource => "Follows the SSMS colour theme.";

        public event EventHandler ThemeChanged;

        /// <summary>
        /// The only check is that Object Explorer holds a connection string for the server; on
        /// success failure is null and true is returned.
        /// </summary>
        public bool PrepareDatabase(Window owner, string path, string server, out string failure)
        {
            failure = ConnectedServer(server) == null
                ? server + " is not connected in Object Explorer: connect to it there, then compare again."
                : null;
            return failure == null;
        }

        /// <summary>
        /// Keeps every keyword of the Object Explorer connection, authentication included, and
        /// replaces only the catalog.
        /// </summary>
        public string ConnectionStringFor(string server, string database) =>
            new SqlConnectionStringBuilder(ConnectedServer(server)) { InitialCatalog = database }.ConnectionString;

        public string ChooseDatabase(Window owner, string startFrom)
        {
            var choices = new List<string>();
            // Each server is queried on its own connection, so a failing server loses only its own
            // entries.
            foreach (var server in ObjectExplorerHelper.GetObjectExplorerServers().Where(s => s.ConnectionString != null))
            {
                try
                {
                    using (var connection = SqlConnectionFactory.Create(server.ConnectionString))
                    using (var command = new SqlCommand("SELECT name FROM sys.databases WHERE state = 0 ORDER BY name;", connection))
                    {
                        connection.Open();
                        using (var reader = command.ExecuteReader())
                            while (reader.Read())
                                choices.Add(DatabaseSide.Format(server.ServerName, reader.GetString(0)));
                    }
                }
                catch (Exception ex)
                {
                    // The failure is logged, and the loop moves on to the next server.
                    EvraTorLog.Warning("SchemaCompare", "Listing the databases of " + server.ServerName + " failed", ex);
                }
            }
            // Reached both when nothing is connected and when every listing failed.
            if (choices.Count == 0)
            {
                MessageBox.Show(owner, "Connect to a server in Object Explorer first.", "Schema Compare");
                return null;
            }

            var list = new ListBox { ItemsSource = choices, Margin = new Thickness(8) };
            // The start value is trimmed and matched ignoring case. With no match the first entry
            // is preselected, so the list always has a selection.
            list.SelectedItem = choices.FirstOrDefault(c => string.Equals(c, startFrom?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? choices[0];
            var dialog = new Window
            {
                Title = "Choose a database", Owner = owner, Width = 420, Height = 480,
                WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false, Content = list
            };
            // Setting DialogResult closes the modal dialog; a double-click or Enter accepts only
            // when an item is selected.
            list.MouseDoubleClick += (s, e) => dialog.DialogResult = list.SelectedItem != null;
            list.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Enter) dialog.DialogResult = list.SelectedItem != null; };
            // Focus on load lets the arrow keys and Enter work at once.
            list.Loaded += (s, e) => list.Focus();
            // Closing the window any other way leaves DialogResult unset, so null is returned.
            return dialog.ShowDialog() == true ? list.SelectedItem as string : null;
        }

        public void OpenFile(string path)
        {
            // Throws off the UI thread. When no DTE service is found, the call does nothing.
            ThreadHelper.ThrowIfNotOnUIThread();
            (Package.GetGlobalService(typeof(DTE)) as DTE)?.ItemOperations.OpenFile(path, EnvDTE.Constants.vsViewKindCode);
        }

        /// <summary>
        /// A resource with the key wins over the defaults; a resource that is not a Brush falls
        /// back too.
        /// </summary>
        public Brush GetBrush(string key) =>
            Application.Current?.TryFindResource(key) as Brush
            ?? new SolidColorBrush(Defaults.TryGetValue(key, out Color color) ? color : Colors.Gray);

        /// <summary>The connection string Object Explorer holds for a server; null when it is not connected.</summary>
        private static string ConnectedServer(string server) =>
            ObjectExplorerHelper.GetObjectExplorerServers()
                .FirstOrDefault(s => s.ConnectionString != null && CastServerName.Same(s.ServerName, server))?.ConnectionString;
    }
}
