// A stand-in for SSMS's results grid (Microsoft.SqlServer.GridControl), which ships with SSMS and is
// on no registry: only the members the package calls. In SSMS the real assembly is used.
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.SqlServer.Management.UI.Grid
{
    /// <summary>
    /// A results grid: its storage, its selection in UI column indexes, and the order its
    /// columns are shown in. Column 0 is the row-number column.
    /// </summary>
    public class GridControl : Control
    {
        private readonly List<int> _uiOrder = new List<int>();

        public IGridStorage GridStorage { get; set; }

        public BlockOfCellsCollection SelectedCells { get; set; } = new BlockOfCellsCollection();

        /// <summary>The storage's columns plus the row-number column.</summary>
        public int ColumnsNumber => GridStorage is MemoryGridStorage storage ? storage.ColumnNames.Count + 1 : 0;

        /// <summary>Shows the columns in another order: uiOrder[ui] is the storage column shown there.</summary>
        public void SetColumnOrder(params int[] uiOrder)
        {
            _uiOrder.Clear();
            _uiOrder.AddRange(uiOrder);
        }

        public int GetUIColumnIndexByStorageIndex(int storageIndex)
        {
            int ui = _uiOrder.IndexOf(storageIndex);
            return ui < 0 ? storageIndex : ui;
        }

        public void GetHeaderInfo(int column, out string headerText, out Bitmap headerBitmap)
        {
            headerBitmap = null;
            headerText = column == 0 ? "" : ((MemoryGridStorage)GridStorage).ColumnNames[column - 1];
        }

        public void EnsureCellIsVisible(long row, int column)
        {
        }
    }
}
