/*
 * Registers a Visual Studio menu command that scripts the definition of the database object named
 * at the editor cursor and opens that script in a new query window. InitializeAsync switches to
 * the UI thread and, when the menu command service is an OleMenuCommandService, builds the
 * command, which wires Execute to its command ID. Execute reads the name, connection string,
 * active UI connection and script mode on the UI thread. It then resolves and scripts the object
 * on a background task and returns to the UI thread to report a problem or open the result.
 * OpenScript opens text that is already scripted, and both paths end in Open, which sets a status
 * bar warning when the window opener returns false.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.ComponentModel.Design;
using System.Threading.Tasks;

namespace EvraTor.Definition
{
    /// <summary>
    /// EvraTor -> Open Definition: take the object name the cursor is on (or that is
    /// selected), script its definition from the connected database, and open that script in a
    /// new query window.
    /// </summary>
    internal sealed class OpenDefinitionCommand
    {
        public const int CommandId = 0x0110;
        private const string Title = "Open Definition";

        private readonly AsyncPackage _package;

        private OpenDefinitionCommand(AsyncPackage package, OleMenuCommandService commandService)
        {
            _package = package;
            CommandID menuCommandId = new CommandID(SchemaViewerCommand.CommandSet, CommandId);
            commandService.AddCommand(new MenuCommand(Execute, menuCommandId));
        }

        public static async Task InitializeAsync(AsyncPackage package)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            // If the service is missing or is another type, no command is registered and no error
            // is raised.
            if (await package.GetServiceAsync(typeof(IMenuCommandService)) is OleMenuCommandService commandService)
                new OpenDefinitionCommand(package, commandService);
        }

        private void Execute(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(Execute));

            try
            {
                string objectName = EditorHelper.GetObjectNameAtCursor(_package);
                if (string.IsNullOrWhiteSpace(objectName))
                {
                    ShowMessage("Place your cursor on a table, view, procedure, function or trigger name, or select the name.");
                    return;
                }

                string connectionString = ConnectionHelper.GetActiveConnectionString();
                if (string.IsNullOrWhiteSpace(connectionString))
                {
                    ShowMessage("No active database connection found. Open a connected query window first.");
                    return;
                }

                // This is read on the UI thread before the background work starts, so the new
                // window uses the connection that was active when the command ran.
                var uiConnectionInfo = ServiceCacheProxy.GetActiveUIConnectionInfo();
                var mode = Settings.EvraTorSettings.Load().DefinitionScriptMode;

                // Resolve on a background thread - it queries the database for the type - then
                // come back onto the UI thread to open the document.
                _package.JoinableTaskFactory.RunAsync(async () =>
                {
                    // These locals are shared with the Task.Run lambda. The failure local carries
                    // an exception out, so the message box is shown only after returning to the UI
                    // thread.
                    SchemaQueryService.ResolvedObject resolved = null;
                    string script = null;
                    Exception failure = null;
                    try
                    {
                        await Task.Run(() =>
                        {
                            // GetSchemaScript runs only when resolution found the object, and it
                            // gets the resolved qualified name rather than the text at the cursor.
                            resolved = SchemaQueryService.ResolveObject(connectionString, objectName);
                            if (resolved != null)
                                script = SchemaQueryService.GetSchemaScript(connectionString, resolved.QualifiedName);
                        });
                    }
                    catch (Exception ex) { failure = ex; }

                    // Both showing a message and opening a window need the UI thread, and this
                    // switch happens whether or not the background work threw.
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

                    // The checks run in order: a thrown error first, then an object that was not
                    // found, then an empty script. Each message therefore names the most specific
                    // cause.
                    if (failure != null)
                        ShowMessage("Could not script '" + objectName + "': " + failure.Message);
                    else if (resolved == null)
                        ShowMessage("'" + objectName + "' was not found in " + DatabaseOf(connectionString, objectName) + ", or you do not have permission to see it.");
                    else if (string.IsNullOrWhiteSpace(script))
                        ShowMessage("'" + resolved.Schema + "." + resolved.Name + "' has no definition to script (a synonym, or you lack VIEW DEFINITION on it).");
                    else
                        Open(DefinitionScript.Build(resolved.Database, script, mode), uiConnectionInfo, ServerOf(connectionString));
                });
            }
            catch (Exception ex)
            {
                // This covers the synchronous steps, such as reading the cursor, connection or
                // settings. Errors from the background query are handled inside the RunAsync body.
                ShowMessage(ex.Message);
            }
        }

        /// <summary>
        /// Opens a ready-made script the same way a resolved object does, for callers that already
        /// have the text. <paramref name="applyMode"/> decides whether the configured definition
        /// script mode is applied.
        /// </summary>
        public static void OpenScript(string script, string connectionString, string objectName, bool applyMode)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OpenScript));
            // The database part of the object name takes precedence when the parse yields one.
            // Because DatabaseOf gets a null name here, it falls straight to the connection's
            // initial catalog.
            string database = EditorHelper.ParseObjectName(objectName).database
                           ?? DatabaseOf(connectionString, null);
            string text = script;
            // When applyMode is false, a null mode goes to DefinitionScript.Build instead of the
            // saved setting.
            string resolvedText = DefinitionScript.Build(database, text,
                applyMode ? (DefinitionScriptMode?)Settings.EvraTorSettings.Load().DefinitionScriptMode : null);

            var uiConnectionInfo = ServiceCacheProxy.GetActiveUIConnectionInfo();
            string server = ServerOf(connectionString);
            // The active connection is only borrowed when it is on the same server as the
            // script's connection.
            if (uiConnectionInfo != null && !string.IsNullOrEmpty(server) &&
                !SameServer(ServerOf(ServiceCacheProxy.BuildConnectionString(uiConnectionInfo)), server))
                uiConnectionInfo = null;
            Open(resolvedText, uiConnectionInfo, server);
        }

        private static void Open(string text, object uiConnectionInfo, string server)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(Open));
            // A false result stops nothing; it only leaves a status bar hint naming the server, so
            // the user can check the window's connection.
            if (!QueryWindowOpener.Open(text, uiConnectionInfo, fileNamePrefix: "Definition"))
                SetStatusBar("Open Definition: the new window may not be connected to " + server
                             + " - check its connection before running it.");
        }

        private static string ServerOf(string connectionString)
        {
            try
            {
                // If the connection string cannot be parsed, this returns an empty string, which
                // OpenScript treats as no server, so the active connection is kept.
                return ConnectionHelper.NormalizeHarvestedDataSource(
                    new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(connectionString).DataSource);
            }
            catch { return ""; }
        }

        private static string DatabaseOf(string connectionString, string objectName)
        {
            // A qualifier in the name wins - it is what was asked for - and only then the database
            // the connection is on.
            string prefix = objectName == null ? null : EditorHelper.ParseObjectName(objectName).database;
            if (!string.IsNullOrEmpty(prefix))
                return prefix;

            try
            {
                // A malformed connection string gives null, which the not-found message
                // concatenates as empty text.
                return new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(connectionString).InitialCatalog;
            }
            catch { return null; }
        }

        private static bool SameServer(string a, string b)
        {
            // The match ignores case and surrounding whitespace, and an empty first value never
            // matches. For example, "SQL01 " and "sql01" match, but "" and "" do not.
            return !string.IsNullOrEmpty(a) && string.Equals(a.Trim(), (b ?? "").Trim(),
                StringComparison.OrdinalIgnoreCase);
        }

        private static void SetStatusBar(string text)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(SetStatusBar));
            // Any failure reaching DTE or its status bar is ignored, and the hint is simply not
            // shown.
            try
            {
                if (Package.GetGlobalService(typeof(SDTE)) is DTE dte)
                    dte.StatusBar.Text = text;
            }
            catch { }
        }

        private void ShowMessage(string message)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ShowMessage));
            // It uses an information icon and a single OK button. As an instance method, it cannot
            // be called from the static OpenScript and Open paths, which report through
            // SetStatusBar instead.
            VsShellUtilities.ShowMessageBox(
                _package, message, Title,
                OLEMSGICON.OLEMSGICON_INFO,
                OLEMSGBUTTON.OLEMSGBUTTON_OK,
                OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
        }
    }
}
