/*
 * Adds a menu command that gathers the columns of the focused results grid and the active
 * document's grids, shows them in a filterable pick list and, after a pick, focuses that grid and
 * selects the chosen column on the current row. Execute builds the grid list, ReadColumns turns it
 * into entries tagged with grid order, storage index and on-screen position, Place positions the
 * dialog over the grid, and Go runs after the dialog closes. Failures are logged or reported on
 * the status bar rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft.SqlServer.Management.UI.Grid;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using EvraTor.Diagnostics;
using EvraTor.ResultsGrid.Find;

namespace EvraTor.ResultsGrid.Columns
{
    /// <summary>
    /// "Go to Column": a quick-pick of every column in the active results grids. Select or type
    /// to filter, Enter jumps there — the column is scrolled into view and selected.
    /// Installed as a menu command on the same command set as the grid Find command.
    /// </summary>
    internal sealed class GoToColumnCommand
    {
        private const int CommandId = 3120;

        /// <summary>DPI of the window a handle lives in, used to convert screen pixels to WPF units.</summary>
        [DllImport("user32.dll", SetLastError = false)]
        private static extern uint GetDpiForWindow(IntPtr hwnd);

        private GoToColumnCommand(OleMenuCommandService commandService)
        {
            // The command is registered under the grid Find command's command set, so both share
            // one menu group.
            var id = new CommandID(GridFindCommand.CommandSet, CommandId);
            commandService.AddCommand(new MenuCommand(Execute, id));
        }

        public static async Task InitializeAsync(AsyncPackage package)
        {
            // Menu command registration and the service lookup must run on the UI thread.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(default);
            if (await package.GetServiceAsync(typeof(IMenuCommandService)) is OleMenuCommandService commandService)
            {
                // The instance is not stored; the command service holds the MenuCommand and its
                // Execute delegate.
                _ = new GoToColumnCommand(commandService);
            }
        }

        private static void Execute(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            try
            {
                var focused = ResultsGridReader.GetFocusedGrid();
                var grids = ResultsGridReader.FindActiveDocumentGrids();
                // The focused grid may belong to another window, so it is put first when the
                // active document did not report it.
                if (focused != null && !grids.Contains(focused)) grids.Insert(0, focused);
                // Disposed grids are dropped so later property reads do not hit torn-down
                // controls.
                grids.RemoveAll(g => g == null || g.IsDisposed);

                var entries = ReadColumns(grids, focused);
                if (entries.Count == 0)
                {
                    SetStatusBar("Go to Column: no results grid with columns — run a query first.");
                    return;
                }

                var dialog = new GoToColumnWindow(entries);
                // With no focused grid, the first grid in the list anchors the dialog; the list is
                // not empty here because entries were read from it.
                Place(dialog, focused ?? grids[0]);

                // Selected is set only by a commit, so closing by Escape or by losing activation
                // does nothing.
                if (dialog.ShowDialog() == true && dialog.Selected is GridColumnEntry picked)
                {
                    // Let the dialog's window tear down before moving the grid's focus and selection.
                    Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() => Go(picked)), DispatcherPriority.Input);
                }
            }
            catch (Exception ex)
            {
                EvraTorLog.Warning("GoToColumn", "Go to Column failed", ex);
            }
        }

        /// <summary>Every column of every result grid, in grid (query) order.</summary>
        internal static List<GridColumnEntry> ReadColumns(List<GridControl> grids, GridControl focused)
        {
            var entries = new List<GridColumnEntry>();
            // The active document's own grid order numbers the "Result N" labels, independent of
            // the focused grid being moved to the front.
            var ordered = ResultsGridReader.FindActiveDocumentGrids();

            for (int g = 0; g < grids.Count; g++)
            {
                var grid = grids[g];
                IGridStorage storage;
                try { storage = grid.GridStorage; } catch { continue; }

                System.Collections.Specialized.StringCollection names = null;
                MethodInfo viaType = null;
                if (storage != null)
                {
                    var type = storage.GetType();
                    try
                    {
                        // ColumnNames is read by reflection, including non-public members; any
                        // failure leaves names null and falls back to header info.
                        names = type.GetProperty("ColumnNames", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                            ?.GetValue(storage) as System.Collections.Specialized.StringCollection;
                    }
                    catch { }
                    try { viaType = type.GetMethod("GetFormattedDataTypeName", new[] { typeof(int) }); } catch { }
                }

                int count;
                // Without a names collection the grid's column count is used minus the row-number
                // column, so a grid reporting 5 columns yields 4 entries; a failure skips the
                // whole grid.
                try { count = names?.Count ?? Math.Max(0, grid.ColumnsNumber - 1); } catch { continue; }
                int ordinal = ordered.IndexOf(grid);
                // Labels appear only with several grids; e.g. a grid at index 1 of the active
                // document becomes "Result 2", and a grid absent from that list falls back to its
                // position in grids plus one.
                string label = grids.Count > 1 ? $"Result {(ordinal >= 0 ? ordinal + 1 : g + 1)}" : null;

                for (int i = 0; i < count; i++)
                {
                    int storageIndex = i + 1;     // storage column 0 is the row-number / header column
                    string name = names != null && i < names.Count ? names[i] : null;
                    if (string.IsNullOrEmpty(name))
                    {
                        // Header text is the second source of the name; if it is also empty,
                        // "Column N" is used below.
                        try { grid.GetHeaderInfo(storageIndex, out name, out Bitmap _); } catch { }
                    }

                    string dataType = null;
                    if (viaType != null)
                    {
                        try { dataType = viaType.Invoke(storage, new object[] { i }) as string; }
                        catch { viaType = null; }    // signature changed — stop trying
                    }

                    int position = storageIndex;
                    // The on-screen index can differ from the storage index when columns are
                    // reordered; it falls back to the storage index.
                    try { position = grid.GetUIColumnIndexByStorageIndex(storageIndex); } catch { }

                    entries.Add(new GridColumnEntry
                    {
                        GridOrder = ReferenceEquals(grid, focused) ? 0 : g + 1,
                        GridLabel = label,
                        StorageColumn = storageIndex,
                        Position = position,
                        Name = string.IsNullOrEmpty(name) ? $"Column {storageIndex}" : name,
                        DataType = dataType,
                        Grid = grid,
                    });
                }
            }

            return entries;
        }

        /// <summary>Focus the chosen grid, scroll the column into view and select the whole column.</summary>
        private static void Go(GridColumnEntry entry)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (!(entry?.Grid is GridControl grid) || grid.IsDisposed) return;

            try
            {
                // A grid without storage counts as zero rows, so it is only focused and nothing is
                // selected.
                long rows = grid.GridStorage?.NumRows() ?? 0;
                // The row of the current selection is kept so the jump changes only the column.
                long currentRow = CurrentRow(grid, rows);

                grid.Focus();

                // Select the whole column; EnsureCellIsVisible pulls the column into view.
                if (rows > 0)
                {
                    var selection = new BlockOfCellsCollection();
                    // The storage column is converted by ResultsGridReader into the column the
                    // selection API expects.
                    int column = ResultsGridReader.SelectionColumn(grid, entry.StorageColumn);
                    selection.Add(new BlockOfCells(currentRow, column));
                    grid.SelectedCells = selection;
                    grid.EnsureCellIsVisible(currentRow, column);
                }
            }
            catch (Exception ex)
            {
                EvraTorLog.Info("GoToColumn", $"Could not select column {entry.Name}: {ex.Message}");
            }
        }

        private static long CurrentRow(GridControl grid, long rows)
        {
            try
            {
                var cells = grid.SelectedCells;
                if (cells != null && cells.Count > 0)
                {
                    long row = cells[0].Y;
                    // A selection row outside the data, such as a stale row after a rerun, is
                    // ignored in favour of row 0.
                    if (row >= 0 && row < rows) return row;
                }
            }
            catch { }
            return 0;
        }

        /// <summary>Centered horizontally over the grid, a little below its top edge.</summary>
        private static void Place(GoToColumnWindow window, GridControl anchor)
        {
            try
            {
                if (anchor != null && anchor.Visible && anchor.Width > 0 && anchor.Height > 0)
                {
                    double scale = 1;
                    // Screen pixels are divided by the window DPI over 96 to get WPF units; e.g.
                    // 144 DPI gives a scale of 1.5.
                    try { uint dpi = GetDpiForWindow(anchor.Handle); if (dpi > 0) scale = dpi / 96.0; } catch { }

                    Point origin = anchor.PointToScreen(new Point(0, 0));
                    double left = origin.X / scale;
                    double top = origin.Y / scale;
                    double width = anchor.Width / scale;

                    // Example at scale 1.5: a grid at screen (600, 300) 1200 px wide gives left
                    // 400, top 200, width 800; a 400-wide window lands at left 600 and top 224. A
                    // window wider than the grid aligns to the grid's left edge.
                    window.Left = left + Math.Max(0, (width - window.Width) / 2);
                    window.Top = top + 24;
                    return;
                }
            }
            catch { }
            // Reached when the grid is hidden, has no size or positioning fails.
            window.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
        }

        private static void SetStatusBar(string text)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            try
            {
                // Status bar errors are swallowed; the message is informational only.
                if (Package.GetGlobalService(typeof(SVsStatusbar)) is IVsStatusbar sb) sb.SetText(text);
            }
            catch { }
        }
    }
}
