/*
 * Registers and handles a menu command that opens the ScriptCast tool window. InitializeAsync must
 * run first: on the main thread it fetches the menu command service and registers the command, and
 * if the service isn't available no command is registered at all. Execute then starts one joinable
 * task that creates or shows the window, and on any failure logs it and shows an error dialog.
 */
using System;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.VisualStudio.Shell;
using EvraTor.Diagnostics;

namespace EvraTor.ScriptCast
{
    /// <summary>
    /// The menu command that opens the ScriptCast tool window.
    /// </summary>
    internal sealed class ScriptCastCommand
    {
        /// <summary>
        /// Combined with CommandSet, this is the CommandID the constructor registers.
        /// </summary>
        private const int ScriptCastCommandId = 0x0f40;

        public static readonly Guid CommandSet = new Guid("a1b2c3d4-e5f6-7890-abcd-123456789abc");

        private readonly AsyncPackage _package;
        /// <summary>
        /// Set only by InitializeAsync, and only when the command service was found.
        /// </summary>
        private static ScriptCastCommand _instance;

        private ScriptCastCommand(AsyncPackage package, OleMenuCommandService commandService)
        {
            _package = package;

            var command = new MenuCommand(
                Execute,
                new CommandID(CommandSet, ScriptCastCommandId));

            commandService.AddCommand(command);
        }

        public static async Task InitializeAsync(AsyncPackage package)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            var commandService = await package.GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService;
            // A missing service is ignored without an error, and the command stays unregistered.
            if (commandService != null)
                _instance = new ScriptCastCommand(package, commandService);
        }

        private void Execute(object sender, EventArgs e)
        {
            // One task, not two: the dialog below belongs to this task and
            // must be shown after the await, back on the main thread.
            _package.JoinableTaskFactory.RunAsync(async () =>
            {
                try
                {
                    var window = await _package.ShowToolWindowAsync(
                        typeof(ScriptCastToolWindow),
                        id: 0,
                        create: true,
                        cancellationToken: _package.DisposalToken);

                    // Code after an await is not guaranteed to run on the main thread, so switch
                    // back before calling frame.Show.
                    await _package.JoinableTaskFactory.SwitchToMainThreadAsync();
                    if (window?.Frame is Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame frame)
                        Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(frame.Show());
                }
                catch (Exception exception)
                {
                    // The exception can come from either await, so switch back before logging and
                    // showing the MessageBox.
                    await _package.JoinableTaskFactory.SwitchToMainThreadAsync();
                    EvraTorLog.Error("ScriptCast", "Opening ScriptCast failed", exception);
                    MessageBox.Show(
                        "EvraTor could not open ScriptCast.\n\n" + exception.Message,
                        "EvraTor for SSMS",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            });
        }
    }
}
