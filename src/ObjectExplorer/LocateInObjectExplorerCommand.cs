/*
 * Registers a menu command that finds the object name at the editor cursor and reveals it in
 * Object Explorer. Execute first gathers, on the UI thread, everything that needs it: the name,
 * the active connection string, the IDE's connection info and a server name parsed from the
 * connection string. It then starts an unawaited joinable task. That task resolves the name
 * against the database on a pool thread and returns to the UI thread to call
 * ObjectExplorerHelper.RevealAsync. A full or partial find is reported on the status bar; every
 * other outcome appears in a message box under the command title.
 */
namespace EvraTor.ObjectExplorer
{
    using System;
    using System.ComponentModel.Design;
    using System.Threading.Tasks;
    using EnvDTE;
    using Microsoft.Data.SqlClient;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Shell.Interop;

    /// <summary>
    /// Reveals a table, view, procedure, function or trigger in Object Explorer: the
    /// name under the cursor is resolved on the current query's connection, then
    /// located and selected in the explorer.
    /// </summary>
    internal sealed class LocateInObjectExplorerCommand
    {
        /// <summary>
        /// Combined with SchemaViewerCommand.CommandSet, this forms the CommandID that Execute is
        /// registered under.
        /// </summary>
        public const int CommandId = 288;
        private const string Title = "Locate in Object Explorer";
        private readonly AsyncPackage _package;

        private LocateInObjectExplorerCommand(AsyncPackage package, OleMenuCommandService commandService)
        {
            _package = package;
            commandService.AddCommand(new MenuCommand(Execute,
                new CommandID(SchemaViewerCommand.CommandSet, CommandId)));
        }

        /// <summary>
        /// The switch to the main thread comes before the service request. If no
        /// OleMenuCommandService is available, the command is silently left unregistered. Otherwise
        /// the registered MenuCommand holds a delegate to Execute, and that keeps the new instance
        /// reachable.
        /// </summary>
        public static async Task InitializeAsync(AsyncPackage package)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            var commandService = await package.GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService;
            if (commandService == null)
                return;
            new LocateInObjectExplorerCommand(package, commandService);
        }

        /// <summary>
        /// The outer try/catch covers only the synchronous setup. Errors from the lookup are
        /// handled inside the task, and exceptions thrown there after its first await are not
        /// caught here.
        /// </summary>
        private void Execute(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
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

                // The IDE's UIConnectionInfo for the same connection, passed through to
                // Object Explorer.
                object uiConnectionInfo = ServiceCacheProxy.GetActiveUIConnectionInfo();

                // Normalized server name; empty if the connection string can't be parsed.
                string server;
                // SqlConnectionStringBuilder throws on a malformed connection string. The server
                // then becomes an empty string, which is still passed to RevealAsync and shown in
                // messages.
                try
                {
                    server = ConnectionHelper.NormalizeHarvestedDataSource(
                        new SqlConnectionStringBuilder(connectionString).DataSource);
                }
                catch
                {
                    server = "";
                }

                // Name resolution on a pool thread.
                _ = _package.JoinableTaskFactory.RunAsync(async () =>
                {
                    SchemaQueryService.ResolvedObject obj = null;
                    Exception lookupError = null;
                    try
                    {
                        // The exception is captured instead of shown here, because ShowMessage
                        // asserts the UI thread and this code may be running on a pool thread.
                        obj = await Task.Run(() =>
                            SchemaQueryService.ResolveObject(connectionString, objectName));
                    }
                    catch (Exception ex)
                    {
                        lookupError = ex;
                    }

                    // Both ShowMessage and SetStatusBar throw off the UI thread, so this switch
                    // must happen before any result is reported.
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                    if (lookupError != null)
                    {
                        ShowMessage($"Could not look up '{objectName}': {lookupError.Message}");
                        return;
                    }
                    // A null result without an exception is reported as either not found or not
                    // visible to the current login.
                    if (obj == null)
                    {
                        ShowMessage($"'{objectName}' was not found on {server}, or you do not have permission to see it.");
                        return;
                    }

                    // A trigger is labelled by its parent object, for example "trigger trg_Audit
                    // on dbo.Orders". Every other type becomes "schema.name", for example
                    // "dbo.Orders".
                    string targetName = obj.Type == "TR"
                        ? $"trigger {obj.Name} on {obj.ParentSchema}.{obj.ParentName}"
                        : $"{obj.Schema}.{obj.Name}";
                    SetStatusBar($"Locating {targetName} in Object Explorer...");
                    var outcome = await ObjectExplorerHelper.RevealAsync(
                        server, obj, uiConnectionInfo, allowSyncCallback: true, expand: true);
                    // Any outcome value not listed below, including ones added later, falls to the
                    // default case and is reported as Object Explorer being unavailable.
                    switch (outcome)
                    {
                        case ObjectExplorerHelper.RevealOutcome.Found:
                            SetStatusBar($"Located {targetName} in Object Explorer.");
                            break;
                        case ObjectExplorerHelper.RevealOutcome.Partial:
                            SetStatusBar($"Could not find {targetName} in Object Explorer; selected the nearest folder. A filter on that folder can hide it.");
                            break;
                        case ObjectExplorerHelper.RevealOutcome.DatabaseNotFound:
                            ShowMessage($"Database '{obj.Database}' was not found under {server} in Object Explorer.");
                            break;
                        case ObjectExplorerHelper.RevealOutcome.ServerNotConnected:
                            ShowMessage($"{server} is not connected in Object Explorer, and connecting it failed. Connect it and try again.");
                            break;
                        default:
                            ShowMessage("Object Explorer is not available.");
                            break;
                    }
                });
            }
            catch (Exception ex)
            {
                ShowMessage(ex.Message);
            }
        }

        private static void SetStatusBar(string text)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // Failures to get DTE or set the text are ignored, so status feedback can never break
            // the reveal flow.
            try
            {
                if (Package.GetGlobalService(typeof(SDTE)) is DTE dte)
                    dte.StatusBar.Text = text;
            }
            catch
            {
            }
        }

        private void ShowMessage(string message)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // All messages use the same informational icon and a single OK button, titled with the
            // command title.
            Microsoft.VisualStudio.Shell.VsShellUtilities.ShowMessageBox(
                _package,
                message,
                Title,
                OLEMSGICON.OLEMSGICON_INFO,
                OLEMSGBUTTON.OLEMSGBUTTON_OK,
                OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
        }
    }
}
