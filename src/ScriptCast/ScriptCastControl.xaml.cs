using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Data.SqlClient;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using EvraTor.Diagnostics;
using EvraTor.Safety;
using EvraTor.Settings;
using EvraTor.Theme;

namespace EvraTor.ScriptCast;

/// <summary>
/// ScriptCast: run whatever is in the active Query Window against many databases, at once, on
/// the server(s) Object Explorer has connected.
///
/// The script comes from the query window (the selection, or the whole window): see
/// <see cref="ScriptSource"/>. Running this switches no connection of the query window.
///
/// The targets come from Object Explorer, polled while this tool window is visible: connect a
/// server there and it appears here. A Cast List (.json) decides which databases are ticked.
///
/// Everything that touches Object Explorer's servers or the target list stays on the UI thread;
/// only the server work and the result rows go off it.
/// </summary>
public partial class ScriptCastControl : UserControl, IDisposable
{
    /// <summary>How long Connect All waits for a stalled dialog before it gives up.</summary>
    private static readonly TimeSpan ConnectAllPatience = TimeSpan.FromMinutes(3);

    // ---------------------------------------------------------------- state

    private readonly ObservableCollection<TargetServer> _servers = new();
    private readonly ObservableCollection<DatabaseRun> _runs = new();
    private readonly ObservableCollection<CastMessage> _messages = new();
    /// <summary>Each connected server's database list, as last read from it.</summary>
    private readonly Dictionary<TargetServer, List<(string Name, bool IsSystem)>> _loaded = new();
    private readonly List<TabItem> _resultTabs = new();
    private readonly List<string> _connectQueue = new();
    private readonly DispatcherTimer _poll;
    private readonly DispatcherTimer _progress;
    private readonly DispatcherTimer _reloadDebounce;
    private readonly DispatcherTimer _txTimer;

    private readonly ScriptSource _source;
    private CancellationTokenSource? _cts;
    private CastList? _list;
    private string? _listPath;
    private FileSystemWatcher? _watcher;
    private string? _lastServerKey;
    private bool _selectAllUsed;
    private DateTime _castStarted;

    /// <summary>Whether the cast in progress (and the transactions it left open) is transactional.</summary>
    private bool _castInTx;
    /// <summary>True while a Commit All or Rollback All is in flight; the panel is locked.</summary>
    private bool _txBusy;
    /// <summary>When the open transactions roll back by themselves, if the tool still says so.</summary>
    private DateTime? _txDeadline;

    /// <summary>Connect All: the server list when the sweep started, and when the clock on the
    /// dialog that's open now began running out.</summary>
    private int _connectTotal;
    private DateTime _connectAsked;
    private bool _inConnectDialog;

    // ---------------------------------------------------------------- lifecycle

    public ScriptCastControl()
    {
        ThreadHelper.ThrowIfNotOnUIThread();
        InitializeComponent();
        ServerList.ItemsSource = _servers;
        SummaryGrid.ItemsSource = _runs;
        MessageGrid.ItemsSource = _messages;

        _source = new ScriptSource();
        _source.Changed += (_, _) => UpdateSourceText();
        UpdateSourceText();

        _poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _poll.Tick += (_, _) => PollServers();

        _progress = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _progress.Tick += (_, _) => ShowProgress();

        _reloadDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _reloadDebounce.Tick += (_, _) =>
        {
            _reloadDebounce.Stop();
            ReloadFromWatcher();
        };

        _txTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _txTimer.Tick += (_, _) => TxTick();

        TxTimeoutBox.Text = EvraTorSettings.Current.ScriptCastTransactionTimeoutSeconds.ToString(CultureInfo.InvariantCulture);
        EvraTorSettings.Changed += OnSettingsChanged;

        Loaded += (_, _) =>
        {
            RefreshServers(reloadDatabases: false);
            _poll.Start();
        };
        Unloaded += (_, _) =>
        {
            // Polling stops with the tab: the next visit re-reads all of this anyway
            _poll.Stop();
            // A sweep can't keep waiting on polls that have stopped, so the queue is cleared with
            // the tab.
            _connectQueue.Clear();
        };
        PreviewKeyDown += (_, e) =>
        {
            // F5 in the panel runs the cast, so it doesn't fall through to the window's own Execute
            if (e.Key == Key.F5 && Keyboard.Modifiers == ModifierKeys.None)
            {
                e.Handled = true;
                // OnCast doesn't read its event args, so null is passed for them.
                OnCast(this, null!);
            }
        };
    }

    /// <summary>
    /// Re-reads Object Explorer's connected servers, and adds, refreshes or drops them here.
    /// A server someone connects in Object Explorer while this is open appears on the next tick.
    /// </summary>
    private void PollServers()
    {
        ThreadHelper.ThrowIfNotOnUIThread();
        // The timer keeps ticking while the tab is hidden, but Object Explorer is only read when
        // it is visible.
        if (!IsVisible)
        {
            return;
        }

        try
        {
            var before = _servers.Count(s => s.IsConnected);

            // Cheap check first: only rebuild the list when the set of connections changed
            var key = ServerKey(ObjectExplorerHelper.GetObjectExplorerServers());
            // The key is order-independent and normalises names, so the same set of servers in a
            // different order doesn't force a rebuild.
            if (key != _lastServerKey)
            {
                RefreshServers(reloadDatabases: false);
            }

            // The count before the refresh tells whether this tick gained a connection, which lets
            // Connect All move on straight away.
            AdvanceConnectAll(gained: _servers.Count(s => s.IsConnected) > before);
        }
        catch (Exception ex)
        {
            EvraTorLog.Warning("ScriptCast", "Reading Object Explorer's servers failed", ex);
        }
    }

    /// <summary>A string that changes whenever Object Explorer's connected set does.</summary>
    private static string ServerKey(List<ObjectExplorerHelper.ServerInfo> connected) =>
        string.Join("|", connected.Select(s => CastServerName.Normalize(s.ServerName)).OrderBy(n => n, StringComparer.Ordinal));

    /// <summary>
    /// Brings the server list in line with Object Explorer: adds connected servers (loading their
    /// databases), marks the ones that went away, and applies the cast list's entries to whatever
    /// is here. Runs on connect, disconnect and on first showing; not on every poll tick.
    /// </summary>
    private void RefreshServers(bool reloadDatabases)
    {
        ThreadHelper.ThrowIfNotOnUIThread();
        var connected = ObjectExplorerHelper.GetObjectExplorerServers();
        _lastServerKey = ServerKey(connected);

        foreach (var oe in connected)
        {
            var server = Find(oe.ServerName);
            if (server == null)
            {
                server = new TargetServer(oe.ServerName, oe.ConnectionString);
                AddServer(server);
                if (server.IsConnected)
                {
                    LoadDatabases(server);
                }
                else
                {
                    // Object Explorer knows the server but hands back no connection details for it
                    server.Error = "Object Explorer gave no connection details for this server.";
                }
            }
            else if (!server.IsConnected && oe.ConnectionString != null)
            {
                // A cast list pre-filled this name; now Object Explorer really has it
                server.MarkConnected(oe.ConnectionString);
                LoadDatabases(server);
            }
            else if (reloadDatabases && server.IsConnected)
            {
                LoadDatabases(server);
            }
        }

        // Servers here that are no longer connected: mark them down but keep whatever they
        // cast-list'd, so a reconnect doesn't lose the ticks. A server the list doesn't name goes.
        foreach (var server in _servers.Where(s => !connected.Any(c => CastServerName.Same(c.ServerName, s.Name))).ToList())
        {
            var entry = ListEntry(server.Name);
            if (entry == null)
            {
                // Both maps are kept in step: a server that leaves _servers must not leave a stale
                // entry in _loaded.
                _loaded.Remove(server);
                _servers.Remove(server);
                continue;
            }
            if (server.IsConnected)
            {
                _loaded.Remove(server);
                server.MarkDisconnected();
                // The server's real databases are cleared, but the list's names stay as known
                // entries, so its ticks come back on reconnect.
                server.SetDatabases(Array.Empty<(string, bool)>(), entry.Databases);
            }
        }

        AddListPlaceholders();
        ApplyFilter();
    }

    private TargetServer? Find(string name) => _servers.FirstOrDefault(s => CastServerName.Same(s.Name, name));

    /// <summary>Inserts alphabetically: connected servers first, then the unavailable ones.</summary>
    private void AddServer(TargetServer server)
    {
        server.CheckChanged += (_, _) => UpdateTargetCount();
        int i = 0;
        // Connected servers sort before unavailable ones, each group alphabetically, ignoring
        // case. Worked example: inserting connected "B" into [A(c), C(c), X(u)] stops at index 1.
        while (i < _servers.Count && ((_servers[i].IsConnected && !server.IsConnected)
            || (_servers[i].IsConnected == server.IsConnected && string.Compare(_servers[i].Name, server.Name, StringComparison.OrdinalIgnoreCase) < 0)))
        {
            i++;
        }
        _servers.Insert(i, server);
    }

    /// <summary>Reads one server's database list off the UI thread, then back on it.</summary>
    private void LoadDatabases(TargetServer server)
    {
        ThreadHelper.ThrowIfNotOnUIThread();
        server.IsLoading = true;
        server.Error = "";
        var connectionString = server.ConnectionString;
        // Fire-and-forget is deliberate here: errors are caught inside and shown on the server
        _ = ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
        {
            List<(string Name, bool IsSystem)>? databases = null;
            string? error = null;
            try
            {
                databases = await Task.Run(() => ReadDatabases(connectionString));
            }
            catch (Exception ex)
            {
                error = ex.Message;
                EvraTorLog.Warning("ScriptCast", $"Could not list the databases on {server.Name}", ex);
            }

            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            server.IsLoading = false;
            // The server may have been removed or disconnected while the query ran off the UI
            // thread. In that case its result is dropped rather than written onto a stale entry.
            if (!_servers.Contains(server) || !server.IsConnected)
            {
                return; // Gone, or disconnected while the query was running
            }
            if (error != null)
            {
                server.Error = error;
                return;
            }
            // The null-forgiving operator holds because error is null here, so the awaited read
            // returned a list.
            _loaded[server] = databases!;
            // Ticks from the list are applied only while this server has nothing ticked. A
            // database reload then never overrides ticks the user changed by hand.
            ApplyListTo(server, tick: _list != null && !server.Databases.Any(d => d.IsChecked));
            ApplyFilter();
        });
    }

    private static List<(string Name, bool IsSystem)> ReadDatabases(string connectionString)
    {
        var result = new List<(string, bool)>();
        using var connection = SqlConnectionFactory.Create(connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        // ONLINE databases only, and only those this login can access
        command.CommandText = @"
            SELECT name, CAST(CASE WHEN database_id <= 4 OR is_distributor = 1 THEN 1 ELSE 0 END AS bit)
            FROM sys.databases
            WHERE state_desc = 'ONLINE' AND ISNULL(HAS_DBACCESS(name), 0) = 1
            ORDER BY name";
        command.CommandTimeout = 15;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            result.Add((reader.GetString(0), reader.GetBoolean(1)));
        }
        return result;
    }

    private CastListServer? ListEntry(string server) =>
        _list?.Servers.FirstOrDefault(s => CastServerName.Same(s.Server, server));

    /// <summary>
    /// Applies the current cast list to one server: its databases are the ones read from it, plus
    /// those the list names that the server doesn't have. With <paramref name="tick"/>, the list's
    /// databases get ticked too.
    /// </summary>
    private void ApplyListTo(TargetServer server, bool tick)
    {
        if (!_loaded.TryGetValue(server, out var databases))
        {
            return;
        }
        var entry = ListEntry(server.Name);
        // A database the server no longer has is still worth showing as missing, so it can be removed
        var missing = entry == null ? null : entry.Databases.Where(d => !databases.Any(x => x.Name.Equals(d, StringComparison.OrdinalIgnoreCase))).ToList();
        var known = missing == null ? new List<string>() : new List<string>(missing);
        server.SetDatabases(databases, known);

        if (tick && entry != null)
        {
            foreach (var d in server.Databases.Where(d => entry.Databases.Contains(d.Name, StringComparer.OrdinalIgnoreCase)))
            {
                d.IsChecked = true;
            }
        }
    }

    /// <summary>
    /// Shows the cast list's servers that Object Explorer doesn't know about yet, as unavailable
    /// entries. They stay out of a cast until the server is connected.
    /// </summary>
    private void AddListPlaceholders()
    {
        if (_list == null)
        {
            return;
        }
        foreach (var entry in _list.Servers)
        {
            if (Find(entry.Server) == null)
            {
                var server = new TargetServer(entry.Server, null);
                server.SetDatabases(Array.Empty<(string, bool)>(), entry.Databases);
                AddServer(server);
            }
        }
    }

    // ---------------------------------------------------------------- filter and selection

    private void ApplyFilter()
    {
        var text = FilterBox.Text?.Trim() ?? "";
        var hideSystem = HideSystem.IsChecked == true;

        foreach (var server in _servers)
        {
            // An empty filter matches every server through the text.Length == 0 checks, not
            // through serverMatches.
            var serverMatches = text.Length > 0 && server.Name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
            var anyVisible = false;
            foreach (var db in server.Databases)
            {
                // A server-name match shows all its databases, but hiding system databases still
                // applies.
                db.IsVisible = (!hideSystem || !db.IsSystem)
                    && (text.Length == 0 || serverMatches || db.Name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
                anyVisible |= db.IsVisible;
            }
            server.IsVisible = text.Length == 0 || serverMatches || anyVisible;
            server.OnDatabaseCheckChanged();
        }
        TargetsEmpty.Visibility = _servers.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateConnectAllButton();
        UpdateTargetCount();
    }

    /// <summary>Ticked databases, for servers that are connected: those get the cast script.</summary>
    private List<TargetDatabase> CheckedTargets() =>
        _servers.Where(s => s.IsConnected).SelectMany(s => s.Checked)
            .OrderBy(t => t.Server.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

    private void UpdateTargetCount()
    {
        // While a cast runs, tick changes don't overwrite its progress text.
        if (_cts != null)
        {
            return; // A cast is running; its own messages are in the status text
        }
        var targets = CheckedTargets();
        var servers = targets.Select(t => t.Server).Distinct().Count();
        StatusText.Text = targets.Count == 0
            ? "Tick databases, then Cast to run the query window's script on each of them."
            : $"{targets.Count} database{Plural(targets.Count)} on {servers} server{Plural(servers)} ticked.";
    }

    private void OnFilterChanged(object sender, RoutedEventArgs e)
    {
        if (IsLoaded)
        {
            ApplyFilter();
        }
    }

    private void OnSelectAll(object sender, RoutedEventArgs e)
    {
        foreach (var server in _servers.Where(s => s.IsConnected && s.IsVisible))
        {
            server.SetVisible(true);
        }
        _selectAllUsed = true;
    }

    private void OnClearAll(object sender, RoutedEventArgs e)
    {
        foreach (var server in _servers)
        {
            server.SetVisible(false);
        }
        foreach (var db in _servers.SelectMany(s => s.Databases))
        {
            db.IsChecked = false;
        }
        _selectAllUsed = false;
    }

    private void OnRefresh(object sender, RoutedEventArgs e)
    {
        ThreadHelper.ThrowIfNotOnUIThread();
        RefreshServers(reloadDatabases: true);
    }

    private void OnToggleServer(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is TargetServer server)
        {
            server.IsExpanded = !server.IsExpanded;
        }
    }

    private void OnConnectServer(object sender, RoutedEventArgs e)
    {
        ThreadHelper.ThrowIfNotOnUIThread();
        if ((sender as FrameworkElement)?.DataContext is not TargetServer server)
        {
            return;
        }
        // Creds never pass through here: Object Explorer's own dialog is what the user uses, and
        // the next poll picks up the connection like any other.
        if (OpenConnectDialog(server.Name))
        {
            StatusText.Text = $"Connect to {server.Name} in the dialog. It is picked up here once Object Explorer has it.";
        }
    }

    // ---------------------------------------------------------------- connect

    /// <summary>Opens Object Explorer's Connect to Server dialog. The user picks the server and
    /// logs in there; the server then shows up in Object Explorer and the next poll picks it up here.</summary>
    private bool OpenConnectDialog(string? serverName)
    {
        ThreadHelper.ThrowIfNotOnUIThread();
        _inConnectDialog = true;
        try
        {
            (Package.GetGlobalService(typeof(EnvDTE.DTE)) as EnvDTE80.DTE2)?.ExecuteCommand("File.ConnectObjectExplorer", "");
            return true;
        }
        catch (Exception ex)
        {
            EvraTorLog.Warning("ScriptCast", "File.ConnectObjectExplorer failed", ex);
            StatusText.Text = $"Could not open the connect dialog. Connect to "
                + $"{serverName} in Object Explorer; it is picked up here once connected.";
            return false;
        }
        finally
        {
            _inConnectDialog = false;
        }
    }

    /// <summary>
    /// Walks the servers still unavailable one at a time, opening the connect dialog for each.
    /// The user logs in there; nothing here handles credentials.
    /// </summary>
    private void OnConnectAll(object sender, RoutedEventArgs e)
    {
        ThreadHelper.ThrowIfNotOnUIThread();
        if (_connectQueue.Count > 0)
        {
            // A second click during a sweep stops it, matching the button's "Stop connecting"
            // label.
            StopConnectAll("Connect All stopped.");
            return;
        }
        _connectQueue.AddRange(_servers.Where(s => s.IsUnavailable).Select(s => s.Name));
        _connectTotal = _connectQueue.Count;
        if (_connectTotal > 0)
        {
            ConnectNext();
        }
    }

    private void ConnectNext()
    {
        ThreadHelper.ThrowIfNotOnUIThread();
        _connectAsked = DateTime.UtcNow;
        UpdateConnectAllButton();
        var name = _connectQueue[0];
        // Worked example: with 5 in the sweep and 3 still queued, this reads "3 of 5".
        StatusText.Text = $"Connect to {name} in the dialog ({_connectTotal - _connectQueue.Count + 1} of {_connectTotal}). The next opens once Object Explorer has it.";
        if (!OpenConnectDialog(name))
        {
            StopConnectAll(null); // The message is already showing what to do instead
        }
        _connectAsked = DateTime.UtcNow;
    }

    /// <summary>
    /// Runs on every poll tick while Connect All is waiting. Object Explorer connects
    /// asynchronously, so the dialog closing is not proof of anything; what is proof is the
    /// connection showing up here, which happens a poll or two later. <paramref name="gained"/>
    /// says something did this tick, so the next server can be asked for right away.
    /// </summary>
    private void AdvanceConnectAll(bool gained)
    {
        ThreadHelper.ThrowIfNotOnUIThread();
        // While the dialog call is on the stack no deadline is checked, so a slow login isn't cut
        // short.
        if (_connectQueue.Count == 0 || _inConnectDialog)
        {
            return; // Nothing running, or the user is in the dialog: no deadline on them
        }
        // Names are dropped once their server is connected or no longer listed at all, so a server
        // connected by any route counts as done.
        _connectQueue.RemoveAll(name => Find(name) is not { IsUnavailable: true });
        if (_connectQueue.Count == 0)
        {
            StopConnectAll($"Connect All done: {_connectTotal} server{Plural(_connectTotal)} connected or no longer listed.");
        }
        else if (gained)
        {
            ConnectNext();
        }
        else if (DateTime.UtcNow - _connectAsked > ConnectAllPatience)
        {
            StopConnectAll($"Connect All stopped: nothing connected in {ConnectAllPatience.TotalMinutes:0} minutes. "
                + $"{_connectQueue.Count} server{Plural(_connectQueue.Count)} still not connected.");
        }
        else
        {
            UpdateConnectAllButton();
        }
    }

    private void StopConnectAll(string? status)
    {
        _connectQueue.Clear();
        UpdateConnectAllButton();
        if (status != null)
        {
            StatusText.Text = status;
        }
    }

    /// <summary>
    /// The button shows while any listed server is unavailable or a sweep is running, and is
    /// gone otherwise.
    /// </summary>
    private void UpdateConnectAllButton()
    {
        var running = _connectQueue.Count > 0;
        ConnectAllButton.Content = running ? $"Stop connecting ({_connectTotal - _connectQueue.Count + 1} of {_connectTotal})" : "Connect All";
        ConnectAllButton.Visibility = running || _servers.Any(s => s.IsUnavailable) ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---------------------------------------------------------------- cast list files

    /// <summary>Per user rather than per project, so it works in a solution with no files in it yet.</summary>
    private static string DefaultListFolder()
    {
        var configured = EvraTorSettings.Current.ScriptCastListFolder;
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return Environment.ExpandEnvironmentVariables(configured.Trim());
        }
        return System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Personal), "EvraTor", "Cast Lists");
    }

    /// <summary>
    /// Creates the configured Cast Lists folder if it doesn't exist yet, so the first Load or
    /// Save dialog opens somewhere sensible instead of the Documents root. Best-effort: if it
    /// can't be created, the dialog falls back to whatever it resolves the InitialDirectory to on its own.
    /// </summary>
    private static string FolderForDialog()
    {
        var folder = DefaultListFolder();
        // If the folder can't be created, that is ignored and the path is still returned for the
        // dialog.
        try { Directory.CreateDirectory(folder); } catch { }
        return folder;
    }

    private void OnLoadList(object sender, RoutedEventArgs e)
    {
        ThreadHelper.ThrowIfNotOnUIThread();
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Load Cast List",
            Filter = "Cast List (*.json)|*.json|All files (*.*)|*.*",
            InitialDirectory = _listPath != null ? System.IO.Path.GetDirectoryName(_listPath) : FolderForDialog()
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        LoadList(dialog.FileName, fromWatcher: false);
    }

    private void LoadList(string path, bool fromWatcher)
    {
        ThreadHelper.ThrowIfNotOnUIThread();
        CastList list;
        try
        {
            list = CastListSerializer.Parse(ReadShared(path), System.IO.Path.GetFileNameWithoutExtension(path));
        }
        catch (Exception ex) when (ex is CastListFormatException or IOException or UnauthorizedAccessException)
        {
            // A failed reload keeps the previous list and watcher in place, so the next good save
            // still reloads.
            if (fromWatcher)
            {
                // A save mid-edit is not worth a dialog every few seconds; what's loaded stays loaded
                ShowIssues(new[] { $"{System.IO.Path.GetFileName(path)} was changed but couldn't be read, so the list here is unchanged: {ex.Message}" });
                return;
            }
            System.Windows.MessageBox.Show($"Could not load {path}.\n\n{ex.Message}", "ScriptCast",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _list = list;
        // The watcher is rebuilt only when the path changes. A reload of the same file keeps the
        // watcher that triggered it.
        if (!string.Equals(_listPath, path, StringComparison.OrdinalIgnoreCase))
        {
            Watch(path);
        }
        _listPath = path;
        _selectAllUsed = false;
        ListName.Text = string.IsNullOrWhiteSpace(list.Name) ? System.IO.Path.GetFileNameWithoutExtension(path) : list.Name;
        ListName.ToolTip = string.IsNullOrWhiteSpace(list.Description) ? path : $"{list.Description}\n{path}";
        OpenJsonButton.IsEnabled = true;
        // A Connect All sweep refers to the old list's servers, so it is abandoned.
        _connectQueue.Clear();

        // The list decides the target set: servers not in it go, everything is re-ticked from it
        foreach (var server in _servers.Where(s => !s.IsConnected).ToList())
        {
            _servers.Remove(server);
        }
        foreach (var db in _servers.SelectMany(s => s.Databases))
        {
            db.IsChecked = false;
        }
        foreach (var server in _servers.ToList())
        {
            ApplyListTo(server, tick: true);
        }
        AddListPlaceholders();
        ApplyFilter();

        if (list.Issues.Count > 0)
        {
            ShowIssues(list.Issues);
        }
        else
        {
            IssueBanner.Visibility = Visibility.Collapsed;
        }

        var unavailable = list.Servers.Count(s =>
        {
            var server = Find(s.Server);
            return server == null || !server.IsConnected;
        });
        StatusText.Text = $"{(fromWatcher ? "Reloaded" : "Loaded")} {ListName.Text}: {list.DatabaseCount} database{Plural(list.DatabaseCount)} on {list.Servers.Count} server{Plural(list.Servers.Count)}"
            + (unavailable > 0 ? $", {unavailable} not connected." : ".");
    }

    /// <summary>
    /// Reads a file that may still be being written by an editor save-with-rename: retried briefly
    /// with FileShare ReadWrite|Delete rather than a plain File.ReadAllText, which can hit a
    /// sharing violation the moment the editor swaps the file in.
    /// </summary>
    private static string ReadShared(string path)
    {
        // Attempts 0 to 2 retry after an IOException with a 100 ms pause. The fourth failure
        // propagates, so at most about 300 ms is spent waiting.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(stream);
                return reader.ReadToEnd();
            }
            catch (IOException) when (attempt < 3)
            {
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>
    /// Watches the loaded Cast List file and reloads it when it's saved from outside,
    /// so editing the JSON shows up here without re-picking servers and databases. Watches
    /// the parent folder, not just the file: several editors save atomically by writing a new file
    /// and renaming it over the old one, which a watcher bound to the old file path would miss.
    /// </summary>
    private void Watch(string path)
    {
        // Only one watcher lives at a time; the old file's watcher is dropped before the new one
        // is made.
        _watcher?.Dispose();
        _watcher = null;
        try
        {
            _watcher = new FileSystemWatcher(System.IO.Path.GetDirectoryName(path)!, System.IO.Path.GetFileName(path))
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
            };
            // Every event restarts the 400 ms timer. A burst of events from one save therefore
            // produces a single reload, 400 ms after the last event.
            FileSystemEventHandler changed = (_, _) => Dispatcher.BeginInvoke(() =>
            {
                _reloadDebounce.Stop();
                _reloadDebounce.Start();
            });
            _watcher.Changed += changed;
            _watcher.Created += changed;
            _watcher.Renamed += (_, _) => Dispatcher.BeginInvoke(() =>
            {
                _reloadDebounce.Stop();
                _reloadDebounce.Start();
            });
            _watcher.EnableRaisingEvents = true;
        }
        catch (Exception ex)
        {
            EvraTorLog.Warning("ScriptCast", $"Cannot watch {path} for changes; edits won't reload until it is loaded again", ex);
        }
    }

    private void ReloadFromWatcher()
    {
        ThreadHelper.ThrowIfNotOnUIThread();
        if (_listPath != null && File.Exists(_listPath))
        {
            LoadList(_listPath, fromWatcher: true);
        }
    }

    private void OnSaveList(object sender, RoutedEventArgs e)
    {
        ThreadHelper.ThrowIfNotOnUIThread();
        var targets = CheckedTargets();
        if (targets.Count == 0)
        {
            StatusText.Text = "Tick the databases to save first.";
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save Cast List",
            Filter = "Cast List (*.json)|*.json",
            DefaultExt = ".json",
            InitialDirectory = _listPath != null ? System.IO.Path.GetDirectoryName(_listPath) : FolderForDialog(),
            FileName = _listPath != null ? System.IO.Path.GetFileName(_listPath) : "Cast List.json"
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // Group the ticked databases by server; a re-save to the same file keeps its name and description
        var list = new CastList
        {
            Name = (_list != null && string.Equals(_listPath, dialog.FileName, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(_list.Name))
                ? _list.Name
                : System.IO.Path.GetFileNameWithoutExtension(dialog.FileName),
            Description = string.Equals(_listPath, dialog.FileName, StringComparison.OrdinalIgnoreCase)
                ? _list?.Description ?? ""
                : ""
        };
        foreach (var server in targets.GroupBy(t => t.Server))
        {
            list.Servers.Add(new CastListServer(server.Key.Name, server.Select(d => d.Name).ToList()));
        }

        try
        {
            File.WriteAllText(dialog.FileName, CastListSerializer.Serialize(list));
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"Could not save {dialog.FileName}.\n\n{ex.Message}", "ScriptCast",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Reloading the saved file makes it the loaded list: the watcher, name and Open JSON
        // button follow the new path.
        LoadList(dialog.FileName, fromWatcher: false);
        StatusText.Text = $"Saved {list.DatabaseCount} database{Plural(list.DatabaseCount)} to {dialog.FileName}.";
    }

    /// <summary>
    /// Opens the loaded list file in an editor tab, either to review the raw JSON or
    /// to edit it; the <see cref="FileSystemWatcher"/> reloads the targets when it is saved. Only
    /// available once a file is loaded or saved (<see cref="_listPath"/> is set).
    /// </summary>
    private void OnOpenJson(object sender, RoutedEventArgs e)
    {
        ThreadHelper.ThrowIfNotOnUIThread();
        if (_listPath == null)
        {
            return;
        }
        try
        {
            VsShellUtilities.OpenDocument(ServiceProvider.GlobalProvider, _listPath);
        }
        catch (Exception ex)
        {
            EvraTorLog.Warning("ScriptCast", $"Opening {_listPath} in an editor tab failed", ex);
            StatusText.Text = $"Could not open {_listPath}: {ex.Message}";
        }
    }

    private void ShowIssues(IEnumerable<string> issues)
    {
        var list = issues.ToList();
        // At most 12 issues are listed, then a count of the rest. Worked example: 15 issues show
        // 12 lines and "… and 3 more.".
        IssueText.Text = (list.Count == 1 ? "" : $"{list.Count} problems in the Cast List; the rest of it loaded:\n")
            + string.Join("\n", list.Take(12)) + (list.Count > 12 ? $"\n… and {list.Count - 12} more." : "");
        IssueBanner.Visibility = Visibility.Visible;
    }

    private void OnDismissIssues(object sender, RoutedEventArgs e) => IssueBanner.Visibility = Visibility.Collapsed;

    // ---------------------------------------------------------------- query

    private void UpdateSourceText()
    {
        ThreadHelper.ThrowIfNotOnUIThread();
        var label = _source.Label;
        SourceText.Text = label == null ? "No query window yet: click into one, then Cast." : $"Script: {label}";
    }

    private void OnCast(object sender, RoutedEventArgs e)
    {
        ThreadHelper.ThrowIfNotOnUIThread();
        if (_cts != null || _txBusy)
        {
            return;
        }
        // A second cast would open a second transaction on the same connections over them,
        // and leave two sets to commit or two timers racing to roll back.
        if (HeldRuns().Count > 0)
        {
            StatusText.Text = "Transactions from the last cast are still open: Commit All or Rollback All first.";
            return;
        }

        var script = _source.GetScript(out var fromSelection);
        UpdateSourceText();
        if (string.IsNullOrWhiteSpace(script))
        {
            StatusText.Text = _source.Label == null
                ? "No query window to cast from. Click into the query window with the script, then Cast."
                : $"{_source.Label} is empty.";
            return;
        }

        var targets = CheckedTargets();
        if (targets.Count == 0)
        {
            StatusText.Text = "No databases ticked.";
            return;
        }

        var inTransaction = InTransaction.IsChecked == true;
        if (inTransaction)
        {
            // The timeout must be a whole number of seconds from 10 to 86,400 inclusive, parsed
            // with the invariant culture.
            if (!int.TryParse(TxTimeoutBox.Text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds)
                || seconds < 10
                || seconds > 86400)
            {
                StatusText.Text = "Roll back after: give a number of seconds from 10 to 86,400.";
                TxTimeoutBox.Focus();
                return;
            }

            // Transaction-mode blockers are checked before the confirmation dialogs, so the user
            // isn't asked to confirm a cast that would then be refused.
            var blockers = ScriptCastAnalyzer.TransactionBlockers(script);
            if (blockers.Count > 0)
            {
                System.Windows.MessageBox.Show(
                    "This script can't run in transaction mode:\n\n"
                    + string.Join("\n", blockers.Take(8).Select(b => "  • " + b))
                    + (blockers.Count > 8 ? $"\n  … and {blockers.Count - 8} more" : "")
                    + "\n\nRemove those statements, or untick Run in transaction.",
                    "ScriptCast", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
        }

        if (!ConfirmCast(script, targets))
        {
            return;
        }

        // Splitting happens after confirmation and analysis, which work on the whole script text.
        var batches = BatchSplitter.Split(script);
        if (batches.Count == 0)
        {
            StatusText.Text = "The script has nothing to run but GO.";
            return;
        }

        var settings = EvraTorSettings.Current;
        var options = new CastOptions
        {
            MaxParallelism = Math.Max(1, settings.ScriptCastMaxParallelism),
            CommandTimeoutSeconds = Math.Max(0, settings.ScriptCastCommandTimeoutSeconds),
            MaxRowsPerResultSet = Math.Max(0, settings.ScriptCastMaxRowsPerResultSet),
            InTransaction = inTransaction,
            AutoRollback = inTransaction && AutoRollback.IsChecked == true
        };

        ClearResults();
        foreach (var target in targets)
        {
            // CheckedTargets only returns connected servers, so the connection string is set for
            // each target.
            _runs.Add(new DatabaseRun(new CastTarget(target.Server.Name, target.Name, target.Server.ConnectionString!)));
        }
        ResultTabs.SelectedItem = SummaryTab;
        TransactionColumn.Visibility = inTransaction ? Visibility.Visible : Visibility.Collapsed;

        _cts = new CancellationTokenSource();
        _castStarted = DateTime.Now;
        _castInTx = inTransaction;
        TxText.Text = inTransaction ? "Transactions open while casting" + (options.AutoRollback ? " · auto rollback on" : "") : "";
        CancelButton.IsEnabled = true;
        UpdateTxButtons();
        _progress.Start();
        StatusFooter.SetBusy(StatusText, true);
        ShowProgress();
        EvraTorLog.Info("ScriptCast",
            $"Casting {batches.Count} batch(es){(fromSelection ? " (selection)" : "")} from {_source.Label} to {targets.Count} database(s), {options.MaxParallelism} at a time"
            + (inTransaction ? ", in transaction" + (options.AutoRollback ? " with auto rollback" : "") : ""));

        // The background work gets its own copy of the run list, so it never touches the
        // ObservableCollection the grid is bound to.
        var runs = _runs.ToList();
        var token = _cts.Token;
        _ = ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
        {
            try
            {
                await Task.Run(() => CastRunner.RunAsync(runs, batches, options, OnMessage, token));
            }
            catch (Exception ex)
            {
                // Per-database errors are already rows; this is a setup failure (connection string, pool)
                EvraTorLog.Error("ScriptCast", "The cast failed", ex);
            }
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            FinishCast(runs);
        });
    }

    /// <summary>
    /// Asks once before a risky cast: when the unsafe-DML guard is on and the script has an
    /// UPDATE or DELETE with no WHERE, and when the targets came from Select All and the script
    /// may change data or schema.
    /// </summary>
    private bool ConfirmCast(string script, List<TargetDatabase> targets)
    {
        var scope = $"{targets.Count} database{Plural(targets.Count)} on {targets.Select(t => t.Server).Distinct().Count()} server(s)";

        if (EvraTorSettings.Current.UnsafeDmlGuardEnabled)
        {
            var findings = UnsafeDmlAnalyzer.Analyze(script).Findings;
            if (findings.Count > 0)
            {
                // Only the first five findings are listed, but the total count is given in full.
                var detail = string.Join("\n", findings.Take(5).Select(f => $"  • {f.Kind} {f.Target} (line {f.Line})"));
                var answer = System.Windows.MessageBox.Show(
                    $"This script has {findings.Count} UPDATE/DELETE statement(s) with no WHERE clause:\n\n{detail}\n\n"
                    + $"Run it on {scope} anyway?",
                    "ScriptCast", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                if (answer != MessageBoxResult.Yes)
                {
                    return false;
                }
            }
        }

        if (_selectAllUsed)
        {
            // This second prompt applies only when the ticks came from Select All since the last
            // load or clear.
            var analysis = ScriptCastAnalyzer.Analyze(script);
            if (analysis.MayChange)
            {
                var what = analysis.Kinds.Count > 0
                    ? "It contains " + string.Join(", ", analysis.Kinds.Take(6)) + (analysis.Kinds.Count > 6 ? ", …" : "") + "."
                    : "It couldn't be parsed, so it may change data or schema.";
                var answer = System.Windows.MessageBox.Show(
                    $"Select All was used, and this script may change data or schema. {what}\n\n"
                    + $"Run it on {scope}?",
                    "ScriptCast", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                if (answer != MessageBoxResult.Yes)
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Messages come from worker threads. They are queued at Background priority so a flood of them
    /// doesn't starve input and rendering.
    /// </summary>
    private void OnMessage(CastMessage message) =>
        Dispatcher.BeginInvoke(() => _messages.Add(message), System.Windows.Threading.DispatcherPriority.Background);

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        _cts?.Cancel();
        CancelButton.IsEnabled = false;
        StatusText.Text = _castInTx ? "Cancelling, and rolling back every database…" : "Cancelling…";
        // Rollback All reflects the cancel through UpdateTxButtons.
        UpdateTxButtons(); // Rollback All is the way out while this runs
    }

    /// <summary>Refreshes the status from live counters, so thousands of rows don't each need a redraw.</summary>
    private void ShowProgress()
    {
        if (_cts == null)
        {
            return;
        }
        var done = _runs.Count(r => r.Status is CastStatus.Succeeded or CastStatus.Failed or CastStatus.Cancelled);
        var failed = _runs.Count(r => r.Status == CastStatus.Failed);
        var running = _runs.Count(r => r.Status is CastStatus.Connecting or CastStatus.Running);
        StatusText.Text = $"{(_cts.IsCancellationRequested ? "Cancelling" : "Casting")} · {done} of {_runs.Count} done, {running} running"
            + (failed > 0 ? $", {failed} failed" : "")
            + $" · {(DateTime.Now - _castStarted).TotalSeconds:0.0} s";
    }

    private void FinishCast(List<DatabaseRun> runs)
    {
        ThreadHelper.ThrowIfNotOnUIThread();
        _progress.Stop();
        StatusFooter.SetBusy(StatusText, false);
        // This is read before disposal, as the summary wording depends on it.
        var cancelled = _cts?.IsCancellationRequested == true;
        _cts?.Dispose();
        _cts = null;
        CancelButton.IsEnabled = false;
        // Runs still queued or running when the runner returns will get no more updates, so they
        // are shown as cancelled.
        foreach (var r in runs.Where(r => r.Status is CastStatus.Queued or CastStatus.Connecting or CastStatus.Running))
        {
            // Only the display status changes here; the runner has already stopped with these
            // runs.
            r.Status = CastStatus.Cancelled; // Stop the spinner: these tasks have stopped taking work
        }

        List<MergedResultSet> merged;
        try
        {
            // Each run's result sets are copied under its lock before merging.
            merged = ResultMerger.Merge(runs.Select(r => new DatabaseResults(r.Server, r.Database, SnapshotResults(r))).ToList());
        }
        catch (Exception ex)
        {
            EvraTorLog.Error("ScriptCast", "Merging the results failed", ex);
            merged = new List<MergedResultSet>();
        }

        // Sets that share an ordinal (a result set split because its columns differed) get the
        // same tab number. Worked example: ordinals 0, 0, 1 give tabs "Result 1", "Result 1",
        // "Result 2".
        var ordinals = 0;
        var lastOrdinal = -1;
        foreach (var set in merged)
        {
            if (set.Ordinal != lastOrdinal)
            {
                ordinals++;
                lastOrdinal = set.Ordinal;
            }
            AddResultTab(set, ordinals);
        }

        var succeeded = runs.Count(r => r.Status == CastStatus.Succeeded);
        var failed = runs.Count(r => r.Status == CastStatus.Failed);
        var cancelledCount = runs.Count(r => r.Status == CastStatus.Cancelled);
        var rows = runs.Sum(r => r.RowsReturned);
        var affected = runs.Sum(r => r.RowsAffected);
        var mismatched = merged.Count(m => m.Mismatched);
        StatusText.Text =
            $"{(cancelled ? "Cancelled" : "Done")} · {runs.Count} database{Plural(runs.Count)}: {succeeded} succeeded"
            + (failed > 0 ? $", {failed} failed" : "")
            + (cancelledCount > 0 ? $", {cancelledCount} cancelled" : "")
            + $" · {rows:N0} row{Plural(rows)} returned"
            + (affected > 0 ? $", {affected:N0} affected" : "")
            + (mismatched > 0 ? $" · {mismatched} result set{Plural(mismatched)} with different columns" : "")
            + $" · {(DateTime.Now - _castStarted).TotalSeconds:0.0} s";

        // Show what worked first if anything did; otherwise the error summary says why it didn't
        if (failed == 0 && _resultTabs.Count > 0)
        {
            ResultTabs.SelectedItem = _resultTabs[0];
        }
        else
        {
            ResultTabs.SelectedItem = SummaryTab;
        }
        EvraTorLog.Info("ScriptCast", $"Cast finished: {succeeded} succeeded, {failed} failed, {cancelledCount} cancelled, {rows} rows");

        if (_castInTx)
        {
            // The cast leaves its open transactions waiting for Commit All, Rollback All, or the timer
            if (HeldRuns().Count > 0)
            {
                // The box was validated to an integer from 10 to 86,400 when the cast started. It
                // stays disabled while a cast runs or transactions are held, so it can be parsed
                // here without a check.
                var seconds = int.Parse(TxTimeoutBox.Text.Trim(), CultureInfo.InvariantCulture);
                _txDeadline = DateTime.Now.AddSeconds(seconds);
                _txTimer.Start();
                // Held transactions override the tab choice above: the Transaction column is what
                // needs action.
                ResultTabs.SelectedItem = SummaryTab; // The thing the user must act on is the Transaction column
            }
            else
            {
                TxText.Text = cancelled || failed > 0 ? "Rolled back on every database." : "";
            }
            TxTick();
        }
        UpdateTxButtons();
    }

    /// <summary>
    /// A copy of the run's result sets in order, taken under the lock the run's list is filled under.
    /// </summary>
    private static List<ResultSetCapture> SnapshotResults(DatabaseRun run)
    {
        lock (run.ResultSets)
        {
            return run.ResultSets.OrderBy(r => r.Ordinal).ToList();
        }
    }

    /// <summary>
    /// The runs holding an open transaction. They are the same objects the grid shows, so
    /// committing one updates what is on screen.
    /// </summary>
    private List<DatabaseRun> HeldRuns() => _runs.Where(r => r.Held != null).ToList();

    /// <summary>
    /// Commit All is offered when there is something to commit and no failed database: every
    /// transaction that's open is known to have every batch in the script behind it.
    /// </summary>
    private bool CanCommit()
    {
        // All runs must have succeeded with an open, held transaction. A single failed, cancelled
        // or lost database turns Commit All off for the whole set.
        return !_txBusy && _cts == null && _runs.Count > 0
            && _runs.All(r => r.Status == CastStatus.Succeeded && r.Transaction == TxOutcome.Open && r.Held != null);
    }

    /// <summary>Which buttons make sense: a running cast cancels; finished transactions commit or go.</summary>
    private void UpdateTxButtons()
    {
        var casting = _cts != null;
        var held = HeldRuns().Count > 0;
        CommitButton.IsEnabled = CanCommit();
        // While a transactional cast is running, Rollback All doubles as Cancel. It goes grey once
        // cancellation has been requested, since the cancel already rolls everything back.
        RollbackButton.IsEnabled = !_txBusy && (held || (casting && _castInTx && !_cts!.IsCancellationRequested));
        // A new cast is blocked while transactions are held, because it would stack a second
        // transaction on the same connections.
        CastButton.IsEnabled = !casting && !held && !_txBusy;
        InTransaction.IsEnabled = !casting && !held && !_txBusy;
        // The timeout and auto-rollback controls follow the transaction checkbox and lock together
        // with it.
        TxTimeoutBox.IsEnabled = AutoRollback.IsEnabled = InTransaction.IsEnabled && InTransaction.IsChecked == true;
    }

    private void OnTxOptionChanged(object sender, RoutedEventArgs e)
    {
        // Fires from the XAML's initial state, before the named buttons exist
        if (IsLoaded || CommitButton != null)
        {
            UpdateTxButtons();
        }
    }

    /// <summary>
    /// Settings changes apply to the next cast, not this one. If nothing is pending and no cast
    /// is running, the shown default follows the setting.
    /// </summary>
    private void OnSettingsChanged(object? sender, EventArgs e)
    {
        Dispatcher.BeginInvoke(() =>
        {
            // The box text is the pending deadline's own value: the expiry message and the next
            // cast both read it. So a settings change must not overwrite it while a deadline is
            // set or a cast is running.
            if (!_txDeadline.HasValue && _cts == null)
            {
                TxTimeoutBox.Text = EvraTorSettings.Current.ScriptCastTransactionTimeoutSeconds
                    .ToString(CultureInfo.InvariantCulture);
            }
        });
    }

    /// <summary>Counts down to the deadline; when it passes, every open transaction rolls back.</summary>
    private void TxTick()
    {
        ThreadHelper.ThrowIfNotOnUIThread();
        var held = HeldRuns();
        if (held.Count == 0 || _txDeadline == null)
        {
            _txTimer.Stop();
            return;
        }
        // Worked example: 125 seconds left shows as "2:05" (whole minutes, then zero-padded
        // seconds).
        var left = _txDeadline.Value - DateTime.Now;
        if (left <= TimeSpan.Zero)
        {
            // If a commit or rollback is already in flight when the deadline passes, this tick
            // does nothing; that operation settles the transactions.
            if (!_txBusy)
            {
                RollbackHeld($"The {TxTimeoutBox.Text.Trim()} s transaction timeout ran out");
            }
            return;
        }
        var failed = _runs.Count(r => r.IsFailed);
        TxText.Text = $"{held.Count} transaction{Plural(held.Count)} open · rolls back in {(int)left.TotalMinutes}:{left.Seconds:00}"
            + (failed > 0 ? $" · {failed} database{Plural(failed)} failed: Commit All is off, review the errors then Rollback All" : "");
    }

    private void OnCommitAll(object sender, RoutedEventArgs e)
    {
        ThreadHelper.ThrowIfNotOnUIThread();
        if (!CanCommit())
        {
            return;
        }
        var held = HeldRuns();
        var affected = _runs.Sum(r => r.RowsAffected);
        var servers = held.Select(r => r.Server).Distinct(StringComparer.OrdinalIgnoreCase).Count();

        // A commit can't be undone, so it is confirmed first
        var answer = System.Windows.MessageBox.Show(
            $"Commit on {held.Count} database{Plural(held.Count)} on {servers} server{Plural(servers)} "
            + $"({affected:N0} row{Plural(affected)} affected)?\n\n"
            + "The commits run one database after another. If a connection fails partway, some databases "
            + "will be committed and others not; the Summary will say which.",
            "ScriptCast", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        if (answer != MessageBoxResult.Yes)
        {
            return;
        }
        // The answer can come back after the timer or a server has ended some transactions.
        // Checking again here keeps a stale Yes from committing a partial set.
        if (!CanCommit())
        {
            // The timer or a server can end a transaction while the dialog is open; resolve again
            StatusText.Text = "Nothing committed: the transactions were rolled back while the dialog was open.";
            return;
        }

        _txBusy = true;
        _txTimer.Stop();
        UpdateTxButtons();
        TxText.Text = "Checking every transaction is still open…";
        _ = ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
        {
            // This stays false if verification throws, so a failure before any COMMIT is reported
            // as nothing committed rather than as a commit.
            var allOpen = false;
            try
            {
                // The transactions can end on their own while the dialog is open: the timer, a
                // cancelled query, a dropped connection. Check what is actually open before acting
                allOpen = await Task.Run(() => CastRunner.VerifyAllAsync(held, OnMessage));
                if (allOpen)
                {
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                    TxText.Text = "Committing…";
                    await Task.Run(() =>
                    {
                        // One COMMIT each, in order, on the connection that holds the transaction
                        foreach (var run in held)
                        {
                            CastRunner.Commit(run, OnMessage);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                EvraTorLog.Error("ScriptCast", "Commit All failed", ex);
            }
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            // Whatever happened, the panel comes unlocked and shows the truth afterwards
            _txBusy = false;
            // Some transactions had already ended, so no COMMIT was sent anywhere. The ones still
            // open keep their original deadline, which is why the timer restarts without resetting
            // _txDeadline.
            if (!allOpen)
            {
                var ended = held.Count(r => r.Transaction == TxOutcome.Lost);
                StatusText.Text = $"Nothing committed: {ended} transaction{Plural(ended)} had already ended (see Messages). Roll back the rest.";
                TxTick();
                if (HeldRuns().Count > 0)
                {
                    _txTimer.Start(); // The others still have their deadline
                }
                UpdateTxButtons();
                return;
            }
            // Past this point every held run went through Commit, so no deadline applies any more.
            _txDeadline = null;
            var committed = held.Count(r => r.Transaction == TxOutcome.Committed);
            var failed = held.Count(r => r.Transaction == TxOutcome.CommitFailed);
            var unknown = held.Count(r => r.Transaction == TxOutcome.CommitUnknown);
            TxText.Text = committed == held.Count ? "" : "Not every database committed: see the Transaction column.";
            StatusText.Text =
                $"Committed {committed} of {held.Count} database{Plural(held.Count)}"
                + (failed > 0 ? $", {failed} failed and rolled back" : "")
                + (unknown > 0 ? $", {unknown} unknown (connection lost during COMMIT: check by hand)" : "")
                + ".";
            if (committed != held.Count)
            {
                ResultTabs.SelectedItem = SummaryTab;
            }
            EvraTorLog.Info("ScriptCast", $"Commit All: {committed} committed, {failed} failed, {unknown} unknown");
            UpdateTxButtons();
        });
    }

    private void OnRollbackAll(object sender, RoutedEventArgs e)
    {
        ThreadHelper.ThrowIfNotOnUIThread();
        // During a cast, Rollback All cancels it; the runner then rolls back each database itself.
        if (_cts != null)
        {
            OnCancel(sender, e);
            return;
        }
        RollbackHeld("Rollback All");
    }

    private void RollbackHeld(string why)
    {
        ThreadHelper.ThrowIfNotOnUIThread();
        var held = HeldRuns();
        if (held.Count == 0 || _txBusy)
        {
            return;
        }
        _txBusy = true;
        _txTimer.Stop();
        UpdateTxButtons();
        TxText.Text = "Rolling back…";
        _ = ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
        {
            try
            {
                // Each ROLLBACK runs on the connection that already holds the open transaction
                await Task.Run(() => CastRunner.RollbackAllAsync(held, OnMessage));
            }
            catch (Exception ex)
            {
                EvraTorLog.Error("ScriptCast", $"Rollback All failed", ex);
            }
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            _txBusy = false;
            _txDeadline = null;
            TxText.Text = "Rolled back on every database.";
            StatusText.Text = $"{why}: rolled back {held.Count} database{Plural(held.Count)}.";
            EvraTorLog.Info("ScriptCast", $"{why}: rolled back {held.Count} database(s)");
            UpdateTxButtons();
        });
    }

    // ---------------------------------------------------------------- results

    private void ClearResults()
    {
        foreach (var tab in _resultTabs)
        {
            ResultTabs.Items.Remove(tab);
        }
        _resultTabs.Clear();
        _runs.Clear();
        _messages.Clear();
    }

    private void AddResultTab(MergedResultSet set, int number)
    {
        var header = new StackPanel { Orientation = Orientation.Horizontal };
        if (set.Mismatched)
        {
            // Warning triangle separate from the count, which is the part worth reading at a glance
            var mark = new TextBlock { Text = "⚠ ", FontWeight = System.Windows.FontWeights.Normal };
            mark.SetResourceReference(TextBlock.ForegroundProperty, "SqlxWarn");
            header.Children.Add(mark);
        }
        header.Children.Add(new TextBlock { Text = $"Result {number}" + (set.Mismatched ? " (different columns)" : "") });
        var rows = new TextBlock { Text = $"  {set.Rows.Count:N0}", FontWeight = System.Windows.FontWeights.Normal };
        rows.SetResourceReference(TextBlock.ForegroundProperty, "SqlxTextMuted");
        header.Children.Add(rows);

        var tab = new TabItem
        {
            Header = header,
            Style = (System.Windows.Style)FindResource("TabHeader"),
            ToolTip = $"{set.Sources.Count} database{Plural(set.Sources.Count)}:\n" + string.Join("\n", set.Sources.Take(20)) + (set.Sources.Count > 20 ? "\n…" : "")
        };

        var grid = BuildGrid(set);
        if (set.Mismatched)
        {
            var panel = new DockPanel();
            var banner = new Border { Padding = new Thickness(10, 6, 10, 6), BorderThickness = new Thickness(0, 0, 0, 1) };
            banner.SetResourceReference(Border.BackgroundProperty, "SqlxWarnSurface");
            banner.SetResourceReference(Border.BorderBrushProperty, "SqlxWarnBorder");
            var bannerText = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Text = $"Result set {number} has different columns on {set.Sources.Count} database{Plural(set.Sources.Count)} than on the rest, so they are kept apart: "
                    + string.Join(", ", set.Sources.Take(8)) + (set.Sources.Count > 8 ? ", …" : "") + "."
            };
            bannerText.SetResourceReference(TextBlock.ForegroundProperty, "SqlxText");
            banner.Child = bannerText;
            DockPanel.SetDock(banner, Dock.Top);
            panel.Children.Add(banner);
            panel.Children.Add(grid);
            tab.Content = panel;
        }
        else
        {
            tab.Content = grid;
        }

        ResultTabs.Items.Add(tab);
        _resultTabs.Add(tab);
    }

    /// <summary>
    /// Builds a results grid over a <see cref="DataTable"/>: virtualised for free, and the typed
    /// columns sort properly. A column whose values disagree on the type falls back to object.
    /// </summary>
    private DataGrid BuildGrid(MergedResultSet set)
    {
        var table = new DataTable();
        table.Columns.Add("ServerName", typeof(string));
        table.Columns.Add("DatabaseName", typeof(string));
        for (var i = 0; i < set.Columns.Count; i++)
        {
            var type = set.Columns[i].Type;
            var index = i;
            // One value of another type in a column, for example an int among strings, turns the
            // whole column to object, so the DataTable accepts every row. Nulls and DBNull don't
            // count against the type.
            if (type != typeof(object) && set.Rows.Any(r => r.Values[index] is not DBNull && r.Values[index] != null && !type.IsInstanceOfType(r.Values[index])))
            {
                type = typeof(object);
            }
            // Data columns are named c0, c1, … rather than by their headers, so duplicate or empty
            // column names from the script can't collide with each other or with
            // ServerName/DatabaseName.
            table.Columns.Add("c" + i, type);
        }
        table.BeginLoadData();
        foreach (var r in set.Rows)
        {
            var values = new object[r.Values.Length + 2];
            values[0] = r.Server;
            values[1] = r.Database;
            Array.Copy(r.Values, 0, values, 2, r.Values.Length);
            table.Rows.Add(values);
        }
        table.EndLoadData();

        var grid = new DataGrid
        {
            Style = (System.Windows.Style)FindResource("MonitorGrid"),
            AutoGenerateColumns = false,
            EnableColumnVirtualization = true,
            FrozenColumnCount = 2
        };
        grid.Columns.Add(TextColumn("ServerName", "ServerName"));
        grid.Columns.Add(TextColumn("DatabaseName", "DatabaseName"));
        for (var i = 0; i < set.Columns.Count; i++)
        {
            grid.Columns.Add(TextColumn(set.Columns[i].Name, "c" + i));
        }
        grid.ItemsSource = table.DefaultView;
        return grid;
    }

    private static DataGridTextColumn TextColumn(string header, string path) => new()
    {
        Header = header,
        Binding = new Binding(path) { Converter = CellText.Instance, Mode = BindingMode.OneWay },
        ClipboardContentBinding = new Binding(path) { Converter = CellText.Instance, ConverterParameter = "copy", Mode = BindingMode.OneWay },
        SortMemberPath = path,
        MaxWidth = 600
    };

    /// <summary>Cell text: line breaks collapsed (a grid cell is one line), invariant-culture dates.</summary>
    private sealed class CellText : IValueConverter
    {
        public static readonly CellText Instance = new();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Copying takes the full value, with line breaks intact and no length cap. Only the
            // on-screen text is flattened and cut.
            var copy = parameter as string == "copy";
            string text = value switch
            {
                null or DBNull => "NULL",
                bool b => b ? "1" : "0",
                DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                DateTimeOffset d => d.ToString("yyyy-MM-dd HH:mm:ss.fffffff zzz", CultureInfo.InvariantCulture),
                IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                _ => value.ToString() ?? ""
            };
            if (copy)
            {
                return text;
            }
            text = text.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ').Replace('\t', ' ');
            // On-screen cells are cut at 1,000 characters plus an ellipsis. A 5,000-character
            // value shows 1,000 characters and "…".
            return text.Length > 1000 ? text.Substring(0, 1000) + "…" : text;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
    }

    private static string Plural(long n) => n == 1 ? "" : "s";

    // ---------------------------------------------------------------- teardown

    public void Dispose()
    {
        ThreadHelper.ThrowIfNotOnUIThread();
        _cts?.Cancel();
        _poll.Stop();
        _progress.Stop();
        StatusFooter.SetBusy(StatusText, false);
        _reloadDebounce.Stop();
        _txTimer.Stop();
        EvraTorSettings.Changed -= OnSettingsChanged;
        // While a Commit All or Rollback All is in flight, that work owns the held connections, so
        // they are left alone here.
        if (!_txBusy)
        {
            // The tab closed over transactions that were still open: close those connections so the
            // engine rolls them back now instead of leaving them to the pool's cleanup.
            foreach (var run in HeldRuns())
            {
                // The held run is released as rolled back and its connection closed.
                CastRunner.Release(run, TxOutcome.RolledBack);
                EvraTorLog.Info("ScriptCast", $"Closed with a transaction open on {run.Server} / {run.Database}: connection closed, rolled back");
            }
        }
        _watcher?.Dispose();
        _source.Dispose();
    }
}
