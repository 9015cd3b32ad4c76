/*
 * Adds a menu command to the package's command set once the package initializes on the main
 * thread. Running the command opens or creates the Schema Compare tool window and brings its frame
 * forward. Any failure is logged and shown in a warning box instead of being thrown into the
 * shell.
 */
using System;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using EvraTor.Diagnostics;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace EvraTor.SchemaCompare.UI
{
    /// <summary>The menu command that opens the Schema Compare tool window.</summary>
    internal sealed class SchemaCompareCommand
    {
        /// <summary>Must match cmdidSchemaCompare in the package's command table.</summary>
        public const int CommandId = 0x0130;

        private readonly AsyncPackage _package;

        private SchemaCompareCommand(AsyncPackage package, OleMenuCommandService commandService)
        {
            _package = package;
            // Uses the command set from SchemaViewerCommand, so this ID and that set must both
            // match the command table.
            commandService.AddCommand(new MenuCommand(Execute, new CommandID(SchemaViewerCommand.CommandSet, CommandId)));
        }

        public static async Task InitializeAsync(AsyncPackage package)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            // When the menu command service is unavailable, no command is registered and nothing
            // is reported.
            if (await package.GetServiceAsync(typeof(IMenuCommandService)) is OleMenuCommandService commandService)
                new SchemaCompareCommand(package, commandService);
        }

        private void Execute(object sender, EventArgs e)
        {
            _package.JoinableTaskFactory.RunAsync(async () =>
            {
                try
                {
                    // Window instance 0, created when it does not exist yet.
                    var window = await _package.ShowToolWindowAsync(typeof(SchemaCompareToolWindow), 0, true, _package.DisposalToken);
                    // frame.Show is a shell call, so it runs on the main thread.
                    await _package.JoinableTaskFactory.SwitchToMainThreadAsync();
                    if (window?.Frame is IVsWindowFrame frame)
                        Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(frame.Show());
                }
                catch (Exception ex)
                {
                    // The message box is shown on the main thread as well, since the failure may
                    // come from a background continuation.
                    await _package.JoinableTaskFactory.SwitchToMainThreadAsync();
                    EvraTorLog.Error("SchemaCompare", "Opening Schema Compare failed", ex);
                    VsShellUtilities.ShowMessageBox(_package, ex.Message, "Schema Compare",
                        OLEMSGICON.OLEMSGICON_WARNING, OLEMSGBUTTON.OLEMSGBUTTON_OK, OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
                }
            });
        }
    }
}
