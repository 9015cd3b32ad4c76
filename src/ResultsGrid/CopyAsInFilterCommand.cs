using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using EnvDTE;
using Microsoft.SqlServer.Management.UI.Grid;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using EvraTor.Diagnostics;
using EvraTor.ResultsGrid.Aggregates;
using EvraTor.ResultsGrid.Data;
using EvraTor.ResultsGrid.Find;
using Task = System.Threading.Tasks.Task;

namespace EvraTor.ResultsGrid
{
    /// <summary>
    /// Results-grid command that copies the selected column's cells as a type-aware SQL filter
    /// in one click. Requires no dialog; every message goes to the status bar.
    /// </summary>
    internal sealed class CopyAsInFilterCommand
    {
        private const int CommandId = 3136;

        private CopyAsInFilterCommand(OleMenuCommandService commandService)
        {
            var menuItem = new OleMenuCommand(
                Execute,
                new CommandID(GridFindCommand.CommandSet, CommandId));

            menuItem.BeforeQueryStatus += OnBeforeQueryStatus;

            commandService.AddCommand(menuItem);
        }

        public static async Task InitializeAsync(AsyncPackage package)
        {
            // Menu registration and the command service must be used on the UI thread.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            var commandService = await package.GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService;
            if (commandService != null)
            {
                // The instance is kept alive by the handlers registered with the command service.
                _ = new CopyAsInFilterCommand(commandService);
            }
        }

        /// <summary>
        /// Disables the command only when the focused grid's selection spans more than one column.
        /// Otherwise it stays enabled so that Execute can report what is missing.
        /// </summary>
        private static void OnBeforeQueryStatus(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            var menuItem = sender as OleMenuCommand;
            if (menuItem == null) { return; }

            try
            {
                var focused = ResultsGridReader.GetFocusedGrid();
                // With no focused grid the command stays enabled, because Execute may still find a
                // single grid in the active document.
                menuItem.Enabled = focused == null
                                   || ReadSelection(focused, collectRows: false, out _, out _) != SelectionShape.ManyColumns;
            }
            catch
            {
                // Any failure while probing leaves the command enabled so Execute can run and
                // report the problem on the status bar.
                menuItem.Enabled = true;
            }
        }

        internal enum SelectionShape { Empty, OneColumn, ManyColumns }

        /// <summary>
        /// The one place the query status and the command agree on what a grid's selection is.
        /// A rectangular selection that lands on one column is a valid filter; two columns are not.
        /// </summary>
        /// <param name="collectRows">Also list the covered storage rows. Skipped for the
        /// query-status test, which only needs the shape.</param>
        internal static SelectionShape ReadSelection(GridControl grid, bool collectRows,
                                                    out int storageColumn, out List<long> rows)
        {
            storageColumn = -1;
            rows = new List<long>();

            var storage = grid.GridStorage;
            var selection = grid.SelectedCells;
            if (storage == null || selection == null || selection.Count == 0)
            {
                return SelectionShape.Empty;
            }

            var rowCount = storage.NumRows();
            var columnCount = grid.ColumnsNumber;
            // A grid with no rows or columns is reported as Empty rather than as a shape error.
            if (rowCount <= 0 || columnCount <= 0)
            {
                return SelectionShape.Empty;
            }

            // Ranges are resolved against the row and column counts so the loops below stay inside
            // the grid.
            var ranges = GridSelectionReader.ResolveRanges(grid, selection, rowCount, columnCount);

            // Column 0 is the row ordinal, never part of the filter.
            var uiColumns = new HashSet<int>();
            foreach (var range in ranges)
            {
                for (int c = range.ColStart; c <= range.ColEnd; c++) { uiColumns.Add(c); }
            }
            // Removing the ordinal first means a selection of the ordinal plus one data column
            // still counts as OneColumn.
            uiColumns.Remove(0);

            if (uiColumns.Count == 0)
            {
                return SelectionShape.Empty;
            }
            if (uiColumns.Count > 1)
            {
                return SelectionShape.ManyColumns;
            }

            // The ranges are in storage columns, so the one column left is the storage column.
            storageColumn = uiColumns.First();

            if (collectRows)
            {
                // De-duplicate across blocks, then sort, because the caller hands this straight
                // to IN ().
                var distinct = new SortedSet<long>();
                foreach (var range in ranges)
                {
                    // Cap BEFORE expanding, so a huge block is never materialized.
                    if (range.RowEnd - range.RowStart + 1 + distinct.Count > 50000)
                    {
                        // A null list with OneColumn is the over-limit signal; Execute checks for
                        // it before reading any cell, while an empty list means nothing was read.
                        rows = null;
                        return SelectionShape.OneColumn;
                    }

                    for (long r = range.RowStart; r <= range.RowEnd; r++) { distinct.Add(r); }
                }
                rows = distinct.ToList();
            }

            return SelectionShape.OneColumn;
        }

        private static void Execute(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            try
            {
                var grid = ResultsGridReader.GetFocusedGrid();

                // Without a focused grid, fall back to the active document only when it holds
                // exactly one grid.
                if (grid == null)
                {
                    var activeGrids = ResultsGridReader.FindActiveDocumentGrids();
                    if (activeGrids.Count == 1)
                    {
                        grid = activeGrids[0];
                    }
                }

                if (grid == null)
                {
                    SetStatusBar("Copy as IN Filter: click into the results grid and select cells in one column first.");
                    return;
                }

                var shape = ReadSelection(grid, collectRows: true,
                                          out var storageColumn, out var rows);

                switch (shape)
                {
                    case SelectionShape.Empty:
                        SetStatusBar("Copy as IN Filter: select one or more cells in a data column first.");
                        return;

                    case SelectionShape.ManyColumns:
                        SetStatusBar("Copy as IN Filter: the selection spans more than one column. Select cells in a single column.");
                        return;
                }

                // Checked after the shape switch because only OneColumn can carry a null row list.
                if (rows == null)
                {
                    SetStatusBar($"Copy as IN Filter: more than {50000:N0} rows are selected. Nothing was copied.");
                    return;
                }

                ReadCells(grid.GridStorage, storageColumn, rows, out var values, out var sqlType);

                // Build returns null only in the all-NULL case handled here; NULL cells are
                // otherwise left out of the filter.
                var filter = InFilterBuilder.Build(values, sqlType);
                if (filter == null)
                {
                    SetStatusBar("Copy as IN Filter: every selected cell is NULL. Nothing was copied.");
                    return;
                }

                // The clipboard write comes before the status message, so a thrown clipboard error
                // is reported through the catch below instead of a success line.
                Clipboard.SetText(filter);

                // NULL cells are counted from the same value list that went to the builder, so the
                // message matches what was left out.
                var copiedValues = values.Count(v => v != null);
                var nullValues = values.Count - copiedValues;
                SetStatusBar(
                    $"Copied an IN filter of {copiedValues:N0} value{(copiedValues == 1 ? "" : "s")}"
                    + (nullValues > 0 ? $" ({nullValues:N0} NULL{(nullValues == 1 ? "" : "s")} left out)." : "."));
            }
            catch (Exception exception)
            {
                // Every failure is logged and surfaced on the status bar; the command never
                // rethrows into the IDE.
                EvraTorLog.Warning("CopyAsInFilter", "Copy as IN Filter failed", exception);
                SetStatusBar("Copy as IN Filter failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Reads each selected row's cell in <paramref name="storageColumn"/> as a display string,
        /// plus the SQL type name when the storage can name one.
        /// </summary>
        internal static void ReadCells(IGridStorage storage, int storageColumn, List<long> rows,
                                      out List<string> values, out string sqlType)
        {
            var storageType = storage.GetType();

            // These members are looked up by reflection because they are not part of IGridStorage.

            MethodInfo isNull = null;
            try
            {
                isNull = storageType.GetMethod("IsCellDataNull",
                    new[] { typeof(long), typeof(int) });
            }
            catch { /* fall back to the sentinel comparison below */ }

            sqlType = null;
            try
            {
                // Storage columns are 1-based (0 is the ordinal); this parameter is zero-based.
                sqlType = storageType.GetMethod("GetFormattedDataTypeName", new[] { typeof(int) })
                    ?.Invoke(storage, new object[] { storageColumn - 1 }) as string;
            }
            catch { /* no type name is not an error */ }

            if (rows.Count > 0)
            {
                try
                {
                    // Buffers the span from the smallest to the largest selected row; this relies
                    // on rows being sorted, and scattered picks load every row between them.
                    storage.EnsureRowsInBuf(rows[0], rows[rows.Count - 1]);
                }
                catch { }
            }

            values = new List<string>(rows.Count);
            foreach (var row in rows)
            {
                bool isNullCell = false;
                if (isNull != null)
                {
                    try
                    {
                        isNullCell = (bool)isNull.Invoke(storage, new object[] { row, storageColumn });
                    }
                    catch
                    {
                        // Once disarmed, later rows go through the string comparison below, so one
                        // call can mix both null tests.
                        isNull = null; // one thrown row disarms the reflected path for the rest
                    }
                }

                var text = isNullCell ? null : storage.GetCellDataAsString(row, storageColumn);

                // Only when the reflected null test is unavailable or has been disarmed; with it,
                // a cell whose text is literally NULL is kept as a value.
                if (!isNullCell && isNull == null && text == "NULL")
                {
                    // Fallback path only: the grid shows NULL cells as this literal.
                    text = null;
                }

                values.Add(text);
            }
        }

        /// <summary>
        /// Writes a message to the IDE status bar.
        /// </summary>
        private static void SetStatusBar(string text)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            try
            {
                var dte = Package.GetGlobalService(typeof(SDTE)) as DTE;
                if (dte != null)
                {
                    dte.StatusBar.Text = text;
                }
            }
            catch
            {
                /* no status bar is not an error */
            }
        }
    }
}
