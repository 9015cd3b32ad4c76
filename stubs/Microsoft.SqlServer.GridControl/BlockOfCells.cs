// A stand-in for SSMS's results grid (Microsoft.SqlServer.GridControl), which ships with SSMS and is
// on no registry: only the members the package calls. In SSMS the real assembly is used.
using System.Collections.Generic;

namespace Microsoft.SqlServer.Management.UI.Grid
{
    /// <summary>A rectangle of selected cells: rows Y..Bottom, UI columns X..Right.</summary>
    public class BlockOfCells
    {
        public BlockOfCells(long row, int column)
        {
            Y = Bottom = row;
            X = Right = column;
        }

        public int X { get; }
        public long Y { get; }
        public int Right { get; set; }
        public long Bottom { get; set; }
    }

    public class BlockOfCellsCollection : List<BlockOfCells>
    {
    }
}
