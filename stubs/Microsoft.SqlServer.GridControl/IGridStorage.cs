// A stand-in for SSMS's results grid (Microsoft.SqlServer.GridControl), which ships with SSMS and is
// on no registry: only the members the package calls. In SSMS the real assembly is used.
namespace Microsoft.SqlServer.Management.UI.Grid
{
    /// <summary>The rows behind a grid; storage column 0 is the row number.</summary>
    public interface IGridStorage
    {
        long NumRows();

        void EnsureRowsInBuf(long firstRow, long lastRow);

        string GetCellDataAsString(long row, int column);
    }
}
