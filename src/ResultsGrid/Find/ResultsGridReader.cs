using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using EvraTor.Diagnostics;
using Microsoft.SqlServer.Management.UI.Grid;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace EvraTor.ResultsGrid.Find
{
	/// <summary>
	/// Finds SSMS's result grids among the Windows Forms controls of the focused window and of
	/// the active query window, whose results pane hosts them.
	/// </summary>
	internal static class ResultsGridReader
	{
		[DllImport( "user32.dll" )]
		private static extern IntPtr GetFocus();

		/// <summary>The grid that has the keyboard focus, or holds the control that has it.</summary>
		public static GridControl GetFocusedGrid()
		{
			for( Control control = Control.FromChildHandle( GetFocus() ); control != null; control = control.Parent )
				if( control is GridControl grid )
					return grid;
			return null;
		}

		/// <summary>
		/// Every grid of the active query window, in the order its results pane shows them; none
		/// when the shell has no active document view to search.
		/// </summary>
		public static List<GridControl> FindActiveDocumentGrids()
		{
			var grids = new List<GridControl>();
			try
			{
				if( ActiveDocumentView() is Control root )
					Collect( root, grids );
			}
			catch( Exception ex )
			{
				EvraTorLog.Info( "ResultsGrid", "No active document to search for grids: " + ex.Message );
			}
			return grids;
		}

		private static object ActiveDocumentView()
		{
			ThreadHelper.ThrowIfNotOnUIThread();
			if( Package.GetGlobalService( typeof( SVsShellMonitorSelection ) ) is IVsMonitorSelection selection
				&& selection.GetCurrentElementValue( (uint)VSConstants.VSSELELEMID.SEID_DocumentFrame, out object value ) == VSConstants.S_OK
				&& value is IVsWindowFrame frame
				&& frame.GetProperty( (int)__VSFPROPID.VSFPROPID_DocView, out object view ) == VSConstants.S_OK )
				return view;
			return null;
		}

		private static void Collect( Control control, List<GridControl> grids )
		{
			if( control is GridControl grid )
				grids.Add( grid );
			foreach( Control child in control.Controls )
				Collect( child, grids );
		}

		/// <summary>The UI column the grid selects for a storage column.</summary>
		public static int SelectionColumn( GridControl grid, int storageColumn )
		{
			try { return grid.GetUIColumnIndexByStorageIndex( storageColumn ); }
			catch { return storageColumn; }
		}
	}
}
