// A stand-in for SSMS's results grid (Microsoft.SqlServer.GridControl), which ships with SSMS and is
// on no registry: the storage of one result set, with the members the package reads by reflection
// (ColumnNames, GetFormattedDataTypeName, IsCellDataNull). In SSMS the real storage is used.
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Microsoft.SqlServer.Management.UI.Grid
{
    /// <summary>Rows held in memory; a null value is a NULL cell, shown as "NULL" as SSMS shows it.</summary>
    public class MemoryGridStorage : IGridStorage
    {
        private readonly string[] _types;
        private readonly List<string[]> _rows = new List<string[]>();

        public MemoryGridStorage(string[] columnNames, string[] sqlTypes)
        {
            ColumnNames.AddRange(columnNames);
            _types = sqlTypes;
        }

        public StringCollection ColumnNames { get; } = new StringCollection();

        public void AddRow(params string[] values) => _rows.Add(values);

        public long NumRows() => _rows.Count;

        public void EnsureRowsInBuf(long firstRow, long lastRow)
        {
        }

        /// <summary>Column 0 is the 1-based row number; data columns start at 1.</summary>
        public string GetCellDataAsString(long row, int column) =>
            column == 0 ? (row + 1).ToString() : _rows[(int)row][column - 1] ?? "NULL";

        public bool IsCellDataNull(long row, int column) => column > 0 && _rows[(int)row][column - 1] == null;

        /// <summary>The SQL type of a data column, by its 0-based index.</summary>
        public string GetFormattedDataTypeName(int column) => _types[column];
    }
}
