using System;
using System.Runtime.InteropServices;
using System.Threading;
using EvraTor.Align;
using EvraTor.Definition;
using EvraTor.Execution;
using EvraTor.ObjectExplorer;
using EvraTor.Qualify;
using EvraTor.ResultsGrid;
using EvraTor.ResultsGrid.Columns;
using EvraTor.SchemaCompare.UI;
using EvraTor.ScriptCast;
using Microsoft.VisualStudio.Shell;
using Task = System.Threading.Tasks.Task;

namespace EvraTor
{
    /// <summary>
    /// The package SSMS loads: it registers every command of the command table (EvraTor.vsct) and
    /// the tool windows. The editor's Tab handler is a MEF export and loads without it.
    /// </summary>
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [InstalledProductRegistration("EvraTor", "T-SQL editor, results-grid and object commands for SSMS", "1.0")]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    [ProvideToolWindow(typeof(ScriptCastToolWindow))]
    [ProvideToolWindow(typeof(SchemaCompareToolWindow))]
    [Guid(PackageGuidString)]
    public sealed class EvraTorPackage : AsyncPackage
    {
        public const string PackageGuidString = "f891e244-a63f-4d21-b626-a459393762f5";

        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            // The compare view reads its host when it is made, so the host comes first.
            CompareHost.Current = new SsmsCompareHost();
            await AlignOnCommand.InitializeAsync(this);
            await FormatSelectionCommand.InitializeAsync(this);
            await FormatWithCommand.InitializeAsync(this);
            await ExecuteCurrentStatementCommand.InitializeAsync(this);
            await OpenDefinitionCommand.InitializeAsync(this);
            await LocateInObjectExplorerCommand.InitializeAsync(this);
            await QualifyColumnsCommand.InitializeAsync(this);
            await ScriptCastCommand.InitializeAsync(this);
            await ExportToExcelCommand.InitializeAsync(this);
            await CopyAsInFilterCommand.InitializeAsync(this);
            await GoToColumnCommand.InitializeAsync(this);
            await SchemaCompareCommand.InitializeAsync(this);
        }
    }
}
