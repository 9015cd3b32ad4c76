/*
 * Tests the results-grid commands against an in-memory grid. Each grid test fills a
 * MemoryGridStorage, wraps it in a GridControl and marks a block of cells as selected. It then
 * reads that selection through a command's static helpers and checks the workbook, IN list or
 * column ranking that comes out. The export tests open the written xlsx as a zip and search its
 * sheet and styles XML as plain text. The last test builds ResultGridData directly, so it reaches
 * the writer's truncation counters without a grid.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using EvraTor.ResultsGrid;
using EvraTor.ResultsGrid.Columns;
using EvraTor.ResultsGrid.Data;
using Microsoft.SqlServer.Management.UI.Grid;
using Xunit;

namespace EvraTor.Tests
{
    /// <summary>Runs on the stand-in grid, a Windows Forms control: under Mono it needs an X display (Xvfb).</summary>
    public class ResultsGridTests
    {
        /// <summary>
        /// Builds a grid whose storage holds the rows in the order given. Null entries are kept,
        /// and the tests later expect them to be read back as null cells.
        /// </summary>
        private static GridControl Grid(string[] names, string[] types, params string[][] rows)
        {
            var storage = new MemoryGridStorage(names, types);
            foreach (var row in rows)
                storage.AddRow(row);
            return new GridControl { GridStorage = storage };
        }

        /// <summary>
        /// Adds one block with inclusive bounds: top and bottom are row indexes, left and right are
        /// on-screen column indexes. For example, Select(grid, 0, 1, 1, 3) covers rows 0 to 1 and
        /// screen columns 1 to 3.
        /// </summary>
        private static void Select(GridControl grid, long top, int left, long bottom, int right) =>
            grid.SelectedCells.Add(new BlockOfCells(top, left) { Bottom = bottom, Right = right });

        [Fact]
        public void ExportToExcel_writes_the_selected_columns_with_a_header_and_typed_values()
        {
            var grid = Grid(new[] { "id", "name", "at", "note" }, new[] { "int", "nvarchar(10)", "datetime2(3)", "varchar(5)" },
                new[] { "1", "Ann", "2024-03-05 14:30:00.123", "x" }, new[] { "2", null, null, "y" });
            // Screen columns 1 to 3 show the first three storage columns here, so note is left out
            // and id, name and at become the exported header.
            Select(grid, 0, 1, 1, 3);

            // The refusal text is passed as the assertion message, so a failed read shows why the
            // selection was refused.
            Assert.True(ExportToExcelCommand.TryReadSelection(grid, out var data, out var refusal), refusal);
            var stream = new MemoryStream();
            var result = XlsxWriter.Write(stream, data, "Results");
            string sheet, styles;
            // ToArray copies all written bytes into a fresh stream, so the zip is read from the
            // start whatever position the writer left the original stream at.
            using (var zip = new ZipArchive(new MemoryStream(stream.ToArray())))
            {
                using (var reader = new StreamReader(zip.Entries.First(e => e.FullName.EndsWith("sheet1.xml")).Open()))
                    sheet = reader.ReadToEnd();
                using (var reader = new StreamReader(zip.GetEntry("xl/styles.xml").Open()))
                    styles = reader.ReadToEnd();
            }

            Assert.Equal(new[] { "id", "name", "at" }, data.ColumnNames);
            Assert.Null(data.Rows[1][1]);
            // Two data rows and three columns are counted, so the header row is not included in
            // Rows.
            Assert.Equal((2, 3), (result.Rows, result.Columns));
            // The datetime2 value must be stored as a numeric cell rather than as text, and
            // styles.xml must carry a format with three fractional-second digits.
            Assert.Contains("><x:v>45356.6041680", sheet);
            Assert.Contains("formatCode=\"yyyy-mm-dd hh:mm:ss.000\"", styles);
            Assert.Contains(">id<", sheet);
            Assert.Contains(">Ann<", sheet);
            Assert.Contains("t=\"n\"", sheet);
            // A null cell must not be written as the text NULL.
            Assert.DoesNotContain(">NULL<", sheet);
        }

        [Fact]
        public void CopyAsInFilter_reads_one_column_and_quotes_strings_but_not_numbers()
        {
            var grid = Grid(new[] { "id", "name" }, new[] { "int", "nvarchar(10)" },
                new[] { "7", "O'Brien" }, new[] { "8", null });
            // Only screen column 2 (name) is selected, across both rows, so the IN list is built
            // from a string column.
            Select(grid, 0, 2, 1, 2);

            var shape = CopyAsInFilterCommand.ReadSelection(grid, true, out int column, out var rows);
            // ReadCells collects the cells of the reported storage column for the reported rows,
            // along with that column's SQL type.
            CopyAsInFilterCommand.ReadCells(grid.GridStorage, column, rows, out var values, out var sqlType);

            Assert.Equal(CopyAsInFilterCommand.SelectionShape.OneColumn, shape);
            // The null in the second row is left out, leaving one value, and its apostrophe is
            // doubled inside the quotes; each value sits on its own line, indented four spaces.
            Assert.Equal("IN (\r\n    'O''Brien'\r\n)", InFilterBuilder.Build(values, sqlType));
            // With an int type the values go in unquoted, separated by commas, with no comma after
            // the last one.
            Assert.Equal("IN (\r\n    7,\r\n    8\r\n)", InFilterBuilder.Build(new[] { "7", "8" }, "int"));
        }

        [Fact]
        public void GoToColumn_lists_the_grids_columns_and_ranks_the_best_match_first()
        {
            var grid = Grid(new[] { "OrderId", "CustomerName", "Name" }, new[] { "int", "nvarchar(50)", "nvarchar(50)" });

            // Entries come back unfiltered, in storage order.
            var entries = GoToColumnCommand.ReadColumns(new() { grid }, grid);
            // Filtering by name drops OrderId, which lacks the text, and ranks Name, a whole-name
            // match ignoring case, ahead of CustomerName, which only contains it.
            var ranked = GridColumnMatcher.Filter(entries, "name");

            Assert.Equal(new[] { "OrderId", "CustomerName", "Name" }, entries.Select(e => e.Name));
            Assert.Equal(new[] { "Name", "CustomerName" }, ranked.Select(e => e.Name));
            // StorageColumn counts from 1 here, since Name is the third name passed in.
            Assert.Equal(3, ranked[0].StorageColumn);
        }

        [Fact]
        public void CopyAsInFilter_refuses_two_columns_even_when_they_are_reordered_apart()
        {
            var grid = Grid(new[] { "a", "b", "c" }, new[] { "int", "int", "int" }, new[] { "1", "2", "3" });
            // After this call, screen column 1 shows storage column 3 and screen column 2 shows
            // storage column 1.
            grid.SetColumnOrder(0, 3, 1, 2);
            Select(grid, 0, 1, 0, 2);

            var shape = CopyAsInFilterCommand.ReadSelection(grid, false, out _, out _);
            // The two adjacent screen columns map to storage columns 3 and 1, which are not
            // contiguous. So two one-column ranges come back, listed in storage order.
            var ranges = EvraTor.ResultsGrid.Aggregates.GridSelectionReader.ResolveRanges(grid, grid.SelectedCells, 1, 4);

            Assert.Equal(CopyAsInFilterCommand.SelectionShape.ManyColumns, shape);
            Assert.Equal(new[] { (1, 1), (3, 3) }, ranges.Select(r => (r.ColStart, r.ColEnd)));

            // One on-screen column reads the storage column shown there, not the one at its index.
            grid.SelectedCells.Clear();
            Select(grid, 0, 1, 0, 1);
            CopyAsInFilterCommand.ReadSelection(grid, true, out int column, out _);
            Assert.Equal(3, column);
        }

        [Fact]
        public void Export_cuts_over_long_text_and_sub_millisecond_times_and_counts_them()
        {
            var data = new ResultGridData { ColumnNames = new[] { "t", "d" }, SqlTypes = new[] { "nvarchar(max)", "datetime2(7)" } };
            data.Rows.Add(new[] { new string('x', 40000), "2024-01-02 03:04:05.1234567" });

            var result = XlsxWriter.Write(new MemoryStream(), data, "Results");

            Assert.Equal((1, 1), (result.TruncatedCells, result.TruncatedTimes));
        }
    }
}
