using System.Collections.Generic;
using EvraTor.ResultsGrid.Find;
using Microsoft.SqlServer.Management.UI.Grid;

namespace EvraTor.ResultsGrid.Aggregates
{
	/// <summary>
	/// A grid's selection as ranges of storage cells. The grid selects in UI columns, which the
	/// user may have dragged into another order, while its storage is read by storage column.
	/// </summary>
	internal static class GridSelectionReader
	{
		/// <summary>Inclusive bounds, in storage rows and storage columns.</summary>
		internal sealed class CellRange
		{
			public long RowStart { get; set; }
			public long RowEnd { get; set; }
			public int ColStart { get; set; }
			public int ColEnd { get; set; }
		}

		/// <summary>
		/// Each block clamped to the grid, its UI columns turned into storage columns; a block whose
		/// storage columns are not side by side gives one range per run of them.
		/// </summary>
		public static List<CellRange> ResolveRanges( GridControl grid, BlockOfCellsCollection selection, long rows, int columns )
		{
			// The grid maps storage to UI columns, so the reverse map is built from it once.
			var storageAt = new int[ columns ];
			for( int storage = 0; storage < columns; storage++ )
			{
				int ui = ResultsGridReader.SelectionColumn( grid, storage );
				storageAt[ ui >= 0 && ui < columns ? ui : storage ] = storage;
			}

			var ranges = new List<CellRange>();
			foreach( BlockOfCells block in selection )
			{
				long top = System.Math.Max( 0, System.Math.Min( block.Y, block.Bottom ) );
				long bottom = System.Math.Min( rows - 1, System.Math.Max( block.Y, block.Bottom ) );
				int left = System.Math.Max( 0, System.Math.Min( block.X, block.Right ) );
				int right = System.Math.Min( columns - 1, System.Math.Max( block.X, block.Right ) );
				if( top > bottom || left > right )
					continue;

				var storageColumns = new SortedSet<int>();
				for( int ui = left; ui <= right; ui++ )
					storageColumns.Add( storageAt[ ui ] );

				CellRange current = null;
				foreach( int column in storageColumns )
				{
					if( current != null && column == current.ColEnd + 1 )
					{
						current.ColEnd = column;
						continue;
					}
					current = new CellRange { RowStart = top, RowEnd = bottom, ColStart = column, ColEnd = column };
					ranges.Add( current );
				}
			}
			return ranges;
		}
	}
}
