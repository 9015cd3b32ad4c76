/*
 * A tool window pane hosts a ScriptCastControl as its content, and releases that content when the
 * pane is disposed if the content is disposable. ScriptSource follows Visual Studio window
 * activation through DTE and keeps the last activated SQL text document. It returns that
 * document's selected or whole text and raises Changed when the document changes. TargetServer and
 * TargetDatabase form a tree of servers and tickable databases, built on Notifier's
 * property-change raising. A database's tick calls back into its server, which refreshes its
 * tri-state box and count and raises CheckChanged. During bulk updates, the server's _suppress
 * flag turns those per-row callbacks into one notification at the end.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;
using EnvDTE;
using EnvDTE80;
using EvraTor.Diagnostics;

namespace EvraTor.ScriptCast
{
    // A dockable tool window hosting the ScriptCast panel.
    [Guid("8E3D51A7-2C94-4B0F-A6E1-5F72C0B94D13")]
    public sealed class ScriptCastToolWindow : ToolWindowPane
    {
        public ScriptCastToolWindow() : base(null)
        {
            Caption = "ScriptCast";

            // The hosted control is a UI object, so the UI-thread check comes before it is
            // created; called off that thread, this throws instead.
            ThreadHelper.ThrowIfNotOnUIThread();
            Content = new ScriptCastControl();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only content that implements IDisposable is released, and it is released before
                // the base pane disposes itself.
                if (Content is IDisposable content)
                {
                    ThreadHelper.ThrowIfNotOnUIThread();
                    content.Dispose();
                }
            }

            base.Dispose(disposing);
        }
    }

    // Follows the SQL document last activated, so you can click into the
    // query window to change the script while ScriptCast stays open.
    internal sealed class ScriptSource : IDisposable
    {
        /// <summary>
        /// Kept in a field so Dispose can detach the handler. It is null when DTE was unavailable
        /// or the subscription threw.
        /// </summary>
        private readonly WindowEvents _events;
        /// <summary>
        /// The last accepted SQL text document. Label and GetScript set it to null whenever reading
        /// it throws.
        /// </summary>
        private Document _document;

        public ScriptSource()
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            var dte = Package.GetGlobalService(typeof(DTE)) as DTE2;
            // Without DTE the source stays empty, with no document and no subscription, so Label
            // and GetScript return null and Dispose does nothing.
            if (dte == null)
            {
                return;
            }

            // Seeds the source with the document active at construction, so there is a script
            // before any window is activated. If this throws, the source starts empty and the
            // subscription is still attempted.
            try
            {
                Remember(dte.ActiveDocument);
            }
            catch
            {
            }

            // Track the window being activated, not the active document changing.
            try
            {
                _events = dte.Events.WindowEvents;
                _events.WindowActivated += OnWindowActivated;
            }
            catch (Exception ex)
            {
                EvraTorLog.Warning(
                    "ScriptCast",
                    "Could not watch window activation; the script source will be the window active when ScriptCast opened",
                    ex);
            }
        }

        /// <summary>
        /// Raised only from Remember, when a different SQL text document becomes the source. It is
        /// not raised when a failed read clears the source.
        /// </summary>
        public event EventHandler Changed;

        public string Label
        {
            get
            {
                ThreadHelper.ThrowIfNotOnUIThread();
                // Reading Name from a closed document throws. The catch drops the stale reference,
                // so later calls return null without touching it again.
                try
                {
                    return _document?.Name;
                }
                catch
                {
                    _document = null;
                    return null;
                }
            }
        }

        /// <summary>The highlighted text if any, otherwise the whole document.</summary>
        public string GetScript(out bool isSelection)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            isSelection = false;
            try
            {
                var text = _document?.Object("TextDocument") as TextDocument;
                if (text == null)
                {
                    return null;
                }

                var selection = text.Selection;
                // An empty selection, such as a bare caret, falls through to the whole text, and
                // isSelection stays false.
                if (selection != null && !selection.IsEmpty)
                {
                    isSelection = true;
                    return selection.Text;
                }

                // An edit point at the start reads up to the end point, which gives the entire
                // buffer.
                return text.StartPoint.CreateEditPoint().GetText(text.EndPoint);
            }
            catch
            {
                // The document may have been closed.
                _document = null;
                return null;
            }
        }

        /// <summary>
        /// Runs on every window activation. A window without a document passes null, which Remember
        /// ignores. Exceptions from reading the document are swallowed here.
        /// </summary>
        private void OnWindowActivated(Window gotFocus, Window lostFocus)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            try
            {
                Remember(gotFocus?.Document);
            }
            catch
            {
            }
        }

        private void Remember(Document document)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            // Reactivating the current document is a no-op, so Changed fires only when the
            // document object differs.
            if (document == null || ReferenceEquals(document, _document))
            {
                return;
            }

            // Not every document window is a text window.
            if (!(document.Object("TextDocument") is TextDocument))
            {
                return;
            }

            // Only SQL documents: by extension, or by language for a file
            // without the ".sql" extension.
            string name = document.Name ?? "";
            string language = document.Language ?? "";
            // Example: Query1.sql passes by name. A file named notes.txt passes only if its
            // Language contains "SQL" in any case. A document with a null name and a null language
            // is rejected.
            if (!name.EndsWith(".sql", StringComparison.OrdinalIgnoreCase)
                && language.IndexOf("SQL", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return;
            }

            // Only an accepted document replaces the source, so activating a non-SQL or non-text
            // window keeps the last SQL document.
            _document = document;
            Changed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Only the window event is detached. _document is kept, so Label and GetScript still read
        /// it afterwards.
        /// </summary>
        public void Dispose()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (_events != null)
            {
                _events.WindowActivated -= OnWindowActivated;
            }
        }
    }

    /// <summary>
    /// Raise() with no argument takes the calling member's name, so a setter notifies its own
    /// property. Derived properties are raised by passing their names explicitly.
    /// </summary>
    internal abstract class Notifier : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void Raise([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// One database row under a server. Its tick feeds back to the server so the server's box,
    /// count and CheckChanged stay current.
    /// </summary>
    internal sealed class TargetDatabase : Notifier
    {
        private bool _isChecked;
        private bool _isVisible = true;

        public TargetDatabase(TargetServer server, string name, bool isSystem, bool isMissing)
        {
            Server = server;
            Name = name;
            IsSystem = isSystem;
            IsMissing = isMissing;
        }

        public TargetServer Server { get; }
        public string Name { get; }

        public bool IsSystem { get; }

        /// <summary>Expected on the server, but not found in its listing.</summary>
        public bool IsMissing { get; }

        /// <summary>False while the server is unreachable or the database is missing - there's nothing here to run a script on.</summary>
        public bool CanCheck
        {
            get { return !IsMissing && Server.IsConnected; }
        }

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                // A tick that can't be taken is refused.
                bool takes = value && CanCheck;
                // Example: setting true on a missing database gives takes = false. If it was
                // already unticked nothing happens; if it was ticked, the tick is cleared.
                if (_isChecked == takes)
                {
                    return;
                }

                _isChecked = takes;
                Raise();
                // The server hears after this row's own notification. During a bulk change its
                // _suppress flag makes that call return early.
                Server.OnDatabaseCheckChanged();
            }
        }

        /// <summary>Filtered out of view, but kept.</summary>
        public bool IsVisible
        {
            get { return _isVisible; }
            set
            {
                if (_isVisible == value)
                {
                    return;
                }

                _isVisible = value;
                Raise();
            }
        }

        public string Note
        {
            get
            {
                if (IsMissing)
                {
                    // A missing database shows a note only while its server is connected;
                    // otherwise it shows nothing.
                    return Server.IsConnected ? "not on this server" : "";
                }

                return IsSystem ? "system" : "";
            }
        }
    }

    internal sealed class TargetServer : Notifier
    {
        private bool _isConnected;
        private bool _isLoading;
        /// <summary>
        /// True while SetVisible or SetDatabases changes many ticks. Each row's callback then
        /// returns early, and the bulk method notifies once afterwards.
        /// </summary>
        private bool _suppress;
        private bool _isExpanded = true;
        private bool _isVisible = true;
        private string _error = "";

        public ObservableCollection<TargetDatabase> Databases { get; } = new ObservableCollection<TargetDatabase>();

        public TargetServer(string name, string connectionString)
        {
            Name = name;
            ConnectionString = connectionString;
            // A server starts connected exactly when it is given a connection string. Databases
            // stays empty until SetDatabases fills it.
            _isConnected = connectionString != null;
        }

        public string Name { get; }

        /// <summary>Null while not connected.</summary>
        public string ConnectionString { get; private set; }

        public bool IsConnected
        {
            get { return _isConnected; }
            private set
            {
                // Also raises IsUnavailable and StatusText, which both read this value. This
                // setter raises them even when the value is unchanged.
                _isConnected = value;
                Raise();
                Raise(nameof(IsUnavailable));
                Raise(nameof(StatusText));
            }
        }

        public bool IsUnavailable
        {
            get { return !IsConnected; }
        }

        public bool IsLoading
        {
            get { return _isLoading; }
            set
            {
                _isLoading = value;
                Raise();
                Raise(nameof(StatusText));
            }
        }

        public string Error
        {
            get { return _error; }
            set
            {
                // Null is stored as an empty string, so HasError can test Length directly.
                _error = value ?? "";
                Raise();
                Raise(nameof(StatusText));
                Raise(nameof(HasError));
            }
        }

        public bool HasError
        {
            get { return Error.Length > 0; }
        }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                _isExpanded = value;
                Raise();
                Raise(nameof(ExpandGlyph));
            }
        }

        /// <summary>Filtered out of view, but kept.</summary>
        public bool IsVisible
        {
            get { return _isVisible; }
            set
            {
                if (_isVisible == value)
                {
                    return;
                }

                _isVisible = value;
                Raise();
            }
        }

        public string ExpandGlyph
        {
            get { return IsExpanded ? "▾" : "▸"; }
        }

        public System.Collections.Generic.IEnumerable<TargetDatabase> Checked
        {
            // Lazy: the query re-reads Databases each time it is enumerated.
            get { return Databases.Where(d => d.IsChecked); }
        }

        /// <summary>How many databases are checked, of those present on the server.</summary>
        public string StatusText
        {
            get
            {
                // The checks run in this order, so a disconnected server reads "not connected"
                // even while loading or with an error. Example: five listed rows, one missing row
                // and two ticks give "2 of 5"; no ticks give "5".
                if (!IsConnected)
                {
                    return "not connected";
                }

                if (IsLoading)
                {
                    return "loading…";
                }

                if (HasError)
                {
                    return "could not list databases";
                }

                int present = Databases.Count(d => !d.IsMissing);
                int checkedCount = Databases.Count(d => d.IsChecked);
                return checkedCount == 0
                    ? $"{present}"
                    : $"{checkedCount} of {present}";
            }
        }

        /// <summary>The box beside the server's name: ticks or unticks every database shown.</summary>
        public bool? AllChecked
        {
            get
            {
                // Only rows that are both shown and checkable count. Example: three such rows with
                // one ticked give null, the indeterminate state. All three ticked give true. None
                // ticked, or no such rows, give false.
                var visible = Databases.Where(d => d.IsVisible && d.CanCheck).ToList();
                if (visible.Count == 0)
                {
                    return false;
                }

                int checkedCount = visible.Count(d => d.IsChecked);
                if (checkedCount == 0)
                {
                    return false;
                }

                if (checkedCount == visible.Count)
                {
                    return true;
                }

                return null;
            }
            set
            {
                // Setting the indeterminate state unticks all shown rows, because
                // GetValueOrDefault turns null into false.
                SetVisible(value.GetValueOrDefault());
            }
        }

        /// <summary>
        /// Hidden rows keep their ticks. Rows that can't be checked stay unticked, because
        /// IsChecked refuses the tick.
        /// </summary>
        public void SetVisible(bool isChecked)
        {
            _suppress = true;
            try
            {
                foreach (var db in Databases.Where(d => d.IsVisible))
                {
                    db.IsChecked = isChecked;
                }
            }
            finally
            {
                _suppress = false;
            }

            // One notification after the loop, outside the suppressed section, in place of one per
            // database.
            OnDatabaseCheckChanged();
        }

        public void OnDatabaseCheckChanged()
        {
            if (_suppress)
            {
                return;
            }

            Raise(nameof(AllChecked));
            Raise(nameof(StatusText));
            // Raised once for each single tick and once for each bulk change, after AllChecked and
            // StatusText.
            CheckChanged?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler CheckChanged;

        /// <summary>
        /// Clears any listing error. The current databases stay as they are until SetDatabases
        /// replaces them.
        /// </summary>
        public void MarkConnected(string connectionString)
        {
            ConnectionString = connectionString;
            IsConnected = true;
            Error = "";
        }

        /// <summary>
        /// Error and Databases are left in place. StatusText still reads "not connected", because
        /// that check comes first.
        /// </summary>
        public void MarkDisconnected()
        {
            ConnectionString = null;
            IsConnected = false;
            IsLoading = false;
        }

        /// <summary>Replaces this server's databases with what was listed, keeping the ticks of those still listed. <paramref name="missing"/> are added as databases not on this server.</summary>
        public void SetDatabases(System.Collections.Generic.IEnumerable<(string Name, bool IsSystem)> databases,
                                 System.Collections.Generic.IEnumerable<string> missing)
        {
            // Names ticked before the refresh, compared ignoring case, so "Sales" stays ticked if
            // the new listing returns "SALES".
            var keep = new System.Collections.Generic.HashSet<string>(
                Databases.Where(d => d.IsChecked).Select(d => d.Name),
                StringComparer.OrdinalIgnoreCase);

            _suppress = true;
            try
            {
                Databases.Clear();
                foreach (var (name, isSystem) in databases)
                {
                    // The tick goes through IsChecked, so it is kept only if the server is
                    // connected at this point.
                    Databases.Add(new TargetDatabase(this, name, isSystem, false) { IsChecked = keep.Contains(name) });
                }

                foreach (string name in missing)
                {
                    // Missing names are added after the listed ones and start unticked, since they
                    // can never be checked.
                    Databases.Add(new TargetDatabase(this, name, false, true));
                }
            }
            finally
            {
                _suppress = false;
            }

            // A single notification after the rebuild reports the tick count, which may have
            // dropped for databases no longer listed.
            OnDatabaseCheckChanged();
            Raise(nameof(StatusText));
        }
    }
}
