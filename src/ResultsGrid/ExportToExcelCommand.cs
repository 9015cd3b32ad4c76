using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using Microsoft.Win32;
using Microsoft.SqlServer.Management.UI.Grid;
using EvraTor.ResultsGrid.Aggregates;
using EvraTor.ResultsGrid.Find;
using Task = System.Threading.Tasks.Task;

namespace EvraTor.ResultsGrid
{
	/// <summary>
	/// Right-click a results grid → "Export to Excel…": writes the grid's
	/// columns for the cells the user selected to an <c>.xlsx</c> workbook.
	/// It reads <see cref="IGridStorage"/>, the grid's in-memory cache, so the
	/// rows exported are the ones the grid holds.
	/// </summary>
	internal sealed class ExportToExcelCommand
	{
		private const int CommandId = 0x0C50; // GridFindCommand.CommandSet, 3152

		// Writing more cells than this serves nobody.
		internal const long MaxCells = 2000000L;

		// Per-session — no settings file is written for it. Static because the
		// command itself is transient.
		private static string _lastFolder;

		private readonly AsyncPackage _package;

		private ExportToExcelCommand( AsyncPackage package, OleMenuCommandService commandService )
		{
			_package = package;

			var menuCommandId = new CommandID( GridFindCommand.CommandSet, CommandId );
			var menuItem = new OleMenuCommand( Execute, menuCommandId );
			menuItem.BeforeQueryStatus += OnBeforeQueryStatus;
			commandService.AddCommand( menuItem );
		}

		public static async Task InitializeAsync( AsyncPackage package )
		{
			await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
			if( await package.GetServiceAsync( typeof( IMenuCommandService ) ) is OleMenuCommandService commandService )
				new ExportToExcelCommand( package, commandService );
		}

		// Shown whenever a results grid can be found.
		private static void OnBeforeQueryStatus( object sender, EventArgs e )
		{
			ThreadHelper.ThrowIfNotOnUIThread( nameof( OnBeforeQueryStatus ) );
			if( !( sender is OleMenuCommand command ) )
				return;

			try
			{
				command.Visible = ResultsGridReader.GetFocusedGrid() != null
					|| ResultsGridReader.FindActiveDocumentGrids().Count > 0;
			}
			catch
			{
				// If the lookup fails, the command stays visible; Execute still reports when no
				// grid is found.
				command.Visible = true;
			}
			command.Enabled = true; // the no-selection guard is in Execute, and it says why
		}

		/// <summary>Read the selection, ask for a path, write, and — done — offer to open the file.</summary>
		private void Execute( object sender, EventArgs e )
		{
			ThreadHelper.ThrowIfNotOnUIThread( nameof( Execute ) );
			try
			{
				GridControl grid = ResultsGridReader.GetFocusedGrid();

				if( grid == null )
				{
					var grids = ResultsGridReader.FindActiveDocumentGrids();
					// With no focused grid, a lone grid in the document is used. With several, the
					// choice is ambiguous, so the command stops instead.
					if( grids.Count == 1 )
						grid = grids[ 0 ];
				}

				if( grid == null )
				{
					SetStatusBar( "Export to Excel: click into the results grid and select the cells to export first." );
					return;
				}

				if( !TryReadSelection( grid, out ResultGridData data, out string refusal ) )
				{
					SetStatusBar( "Export to Excel: " + refusal );
					return;
				}

				string path = AskForPath();
				if( path is null )
					return;

				// The dialog has already returned on the UI thread. The write runs as a joinable
				// task, and its faults are reported through FileAndForget rather than thrown here.
				_package.JoinableTaskFactory.RunAsync( () => WriteAsync( path, data ) )
					.FileAndForget( "EvraTor/ExportToExcel" );
			}
			catch( Exception ex )
			{
				EvraTor.Diagnostics.EvraTorLog.Warning( "ExportToExcel", "Export to Excel failed", ex );
				SetStatusBar( "Export to Excel failed: " + ex.Message );
			}
		}

		private async Task WriteAsync( string path, ResultGridData data )
		{
			await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
			SetStatusBar( $"Exporting {data.Rows.Count:N0} row(s) to {System.IO.Path.GetFileName( path )}..." );

			// Write to a sibling .tmp and rename into place only on success, so a
			// failure part-way never leaves a truncated workbook where the user
			// expects the export. Excel holds the file open exclusively once a
			// workbook has been opened from it, so "file in use" is the expected
			// failure mode for the re-export case below.
			string temporaryPath = path + ".tmp";
			XlsxWriteResult result;
			try
			{
				// Everything from here to the rename runs on a thread-pool thread, so the file I/O
				// never blocks the UI; the catch block switches back before logging or showing
				// anything.
				await TaskScheduler.Default;
				using( var file = new System.IO.FileStream( temporaryPath, System.IO.FileMode.Create,
					System.IO.FileAccess.Write, System.IO.FileShare.None ) )
				{
					result = XlsxWriter.Write( file, data, "Results" );
				}

				// File.Move fails if the destination exists, so the old workbook is removed first.
				// The user already agreed to replace it through the overwrite prompt.
				if( System.IO.File.Exists( path ) )
					System.IO.File.Delete( path );
				System.IO.File.Move( temporaryPath, path );
			}
			catch( Exception ex )
			{
				try { if( System.IO.File.Exists( temporaryPath ) ) System.IO.File.Delete( temporaryPath ); }
				catch( Exception cleanup ) { EvraTor.Diagnostics.EvraTorLog.Warning( "ExportToExcel", $"Could not delete {temporaryPath}", cleanup ); }

				await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
				EvraTor.Diagnostics.EvraTorLog.Warning( "ExportToExcel", "Writing the workbook failed", ex );
				// IOException covers the file-in-use case, where Excel keeps the target open.
				string hint = ex is System.IO.IOException ? " If the file is open in Excel, close it and try again." : "";
				SetStatusBar( "Export to Excel failed." );
				ShowMessage( $"Could not write {path}:\n\n{ex.Message}{hint}",
					OLEMSGICON.OLEMSGICON_WARNING, OLEMSGBUTTON.OLEMSGBUTTON_OK );
				return;
			}

			await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

			string summary = $"Exported {result.Rows:N0} row{( result.Rows == 1 ? "" : "s" )} and "
				+ $"{result.Columns:N0} column{( result.Columns == 1 ? "" : "s" )} to {System.IO.Path.GetFileName( path )}.";
			SetStatusBar( summary );

			string clipped = result.TruncatedCells > 0
				? $"\n\n{result.TruncatedCells:N0} cell(s) were longer than Excel's {XlsxWriter.MaxCellText:N0}-character limit and were cut to it."
				: "";
			string timesClipped = result.TruncatedTimes > 0
				? $"\n\n{result.TruncatedTimes:N0} date/time value(s) had digits below the millisecond, which Excel does not keep; they were cut to the millisecond."
				: "";

			// The warning icon reflects only text truncation. Time truncation alone still uses the
			// question icon.
			if( ShowMessage( $"{summary}{clipped}{timesClipped}\n\nOpen it now?",
				clipped.Length > 0 ? OLEMSGICON.OLEMSGICON_WARNING : OLEMSGICON.OLEMSGICON_QUERY,
				OLEMSGBUTTON.OLEMSGBUTTON_YESNO ) == (int)VSConstants.MessageBoxResult.IDYES )
			{
				try
				{
					System.Diagnostics.Process.Start( new System.Diagnostics.ProcessStartInfo( path ) { UseShellExecute = true } );
				}
				catch( Exception ex )
				{
					SetStatusBar( $"Could not open {System.IO.Path.GetFileName( path )}: {ex.Message}" );
				}
			}
		}

		/// <summary>
		/// Reads the rows the grid's selection covers, across the selected
		/// columns in UI order. Fails, with the reason in
		/// <paramref name="refusal"/>, when nothing usable is selected or the
		/// selection is too large for one sheet.
		/// </summary>
		internal static bool TryReadSelection( GridControl grid, out ResultGridData data, out string refusal )
		{
			data = null;
			refusal = null;

			IGridStorage storage = grid.GridStorage;
			BlockOfCellsCollection selection = grid.SelectedCells;
			long rows = storage != null ? storage.NumRows() : 0;
			int storageColumns = grid.ColumnsNumber;

			// With fewer than two storage columns there is no data column beyond column 0, so
			// there is nothing to export.
			if( storage == null || selection == null || selection.Count == 0 || rows <= 0 || storageColumns <= 1 )
			{
				refusal = "select the cells, rows or columns to export first (Ctrl+A for the whole grid).";
				return false;
			}

			var ranges = GridSelectionReader.ResolveRanges( grid, selection, rows, storageColumns );

			var storageColumnSet = new HashSet<int>();
			long cellCount = 0;
			foreach( var range in ranges )
			{
				// Storage column 0 is skipped, so a range that starts at 0 still contributes only
				// its data columns from 1 up.
				for( int c = Math.Max( 1, range.ColStart ); c <= range.ColEnd; c++ )
					storageColumnSet.Add( c );
				// This adds row extents only; the columns are multiplied in later. For example,
				// rows 10–19 give 10.
				cellCount += range.RowEnd - range.RowStart + 1;
			}

			if( storageColumnSet.Count == 0 || cellCount <= 0 )
			{
				refusal = "select the cells, rows or columns to export first (Ctrl+A for the whole grid).";
				return false;
			}

			// The limit is taken over the bounding product of row extents and distinct columns.
			// Two ranges over the same rows count those rows twice, so the estimate can be larger
			// than the real cell count, never smaller.
			if( cellCount * storageColumnSet.Count > MaxCells )
			{
				refusal = $"{cellCount * storageColumnSet.Count:N0} cells are selected, over the {MaxCells:N0}-cell limit. "
					+ "Nothing was exported — use Save Results As for a grid this size.";
				return false;
			}

			// Every row any range touches, into one set and in grid order.
			var rowSet = new SortedSet<long>();
			foreach( var range in ranges )
				for( long r = range.RowStart; r <= range.RowEnd; r++ )
					rowSet.Add( r );

			// A worksheet holds 1,048,576 rows and its first row is the header,
			// so a larger selection can never be one sheet.
			if( rowSet.Count + 1L > 1048576L )
			{
				refusal = $"{rowSet.Count:N0} rows are selected; an Excel sheet holds "
					+ $"{1048575:N0} below the header. Nothing was exported.";
				return false;
			}

			// Columns in UI order, never the storage order.
			int[] uiColumns = storageColumnSet.OrderBy( c => UiIndex( grid, c ) ).ToArray();
			var rowList = rowSet.ToList();
			// With several ranges, each cell has to be checked against them. Without that check,
			// an L-shaped selection would export the cells in its empty corner.
			bool everyColumn = ranges.Count == 1; // one range: every cell in its span is selected

			data = new ResultGridData
			{
				ColumnNames = new string[ uiColumns.Length ],
				SqlTypes = new string[ uiColumns.Length ],
			};

			// The storage's column names and type names are read by reflection.
			System.Type gridType = storage.GetType();
			System.Collections.Specialized.StringCollection names = null;
			try
			{
				names = gridType.GetProperty( "ColumnNames",
					BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance )?.GetValue( storage )
					as System.Collections.Specialized.StringCollection;
			}
			catch
			{
				names = null;
			}

			MethodInfo typeNameMethod = null;
			try { typeNameMethod = gridType.GetMethod( "GetFormattedDataTypeName", new[] { typeof( int ) } ); }
			catch { typeNameMethod = null; }

			// The grid's own NULL test, bound once, when the storage has one.
			Func<long, int, bool> isNull = null;
			try
			{
				var isNullMethod = gridType.GetMethod( "IsCellDataNull", new[] { typeof( long ), typeof( int ) } );
				if( isNullMethod != null )
					isNull = (Func<long, int, bool>)Delegate.CreateDelegate( typeof( Func<long, int, bool> ), storage, isNullMethod );
			}
			catch
			{
				isNull = null;
			}

			// Prefer the storage's column names and fill only the gaps from the
			// UI header.
			for( int k = 0; k < uiColumns.Length; k++ )
			{
				int storageColumn = uiColumns[ k ];
				// The storage names are 0-based and the storage columns are 1-based, so column 1
				// reads names[0].
				if( names != null && storageColumn - 1 < names.Count )
				{
					data.ColumnNames[ k ] = names[ storageColumn - 1 ];
				}
				else
				{
					try
					{
						grid.GetHeaderInfo( storageColumn, out string header, out System.Drawing.Bitmap _ );
						data.ColumnNames[ k ] = header;
					}
					catch { /* a blank header is a truer answer than a wrong one */ }
				}

				// GetFormattedDataTypeName takes the 0-based index; the UI and
				// storage ones are 1-based.
				try
				{
					// A failed or missing lookup leaves the entry null, which downstream means the
					// type is unknown.
					data.SqlTypes[ k ] = typeNameMethod?.Invoke( storage, new object[] { storageColumn - 1 } ) as string;
				}
				catch { /* the type stays unknown */ }
			}

			// One buffer ensure for the whole span.
			try { storage.EnsureRowsInBuf( rowList[ 0 ], rowList[ rowList.Count - 1 ] ); }
			catch { /* non-fatal */ }

			foreach( long row in rowList )
			{
				var cells = new string[ uiColumns.Length ];
				for( int k = 0; k < uiColumns.Length; k++ )
				{
					int storageColumn = uiColumns[ k ];
					if( !everyColumn && !Covers( ranges, row, storageColumn ) )
						continue; // cut-off corner of an area selection — stays empty, not a data value

					bool isNullValue = false;
					if( isNull != null )
					{
						try { isNullValue = isNull( row, storageColumn ); }
						catch { isNull = null; /* the string form decides from here on */ }
					}

					string text = isNullValue ? null : storage.GetCellDataAsString( row, storageColumn );
					// The grid's spelling of NULL.
					if( !isNullValue && isNull == null && text == "NULL" )
						text = null;

					cells[ k ] = text;
				}
				data.Rows.Add( cells );
			}

			return true;
		}

		private static bool Covers( List<GridSelectionReader.CellRange> ranges, long row, int column )
		{
			foreach( var range in ranges )
				if( row >= range.RowStart && row <= range.RowEnd && column >= range.ColStart && column <= range.ColEnd )
					return true;
			return false;
		}

		private static int UiIndex( GridControl grid, int storageColumn )
		{
			try { return grid.GetUIColumnIndexByStorageIndex( storageColumn ); }
			catch { return storageColumn; }
		}

		// ------------------------------------------------------- shell helpers

		private static string AskForPath()
		{
			ThreadHelper.ThrowIfNotOnUIThread( nameof( AskForPath ) );

			var dialog = new SaveFileDialog
			{
				Title = "Export to Excel",
				Filter = "Excel Workbook (*.xlsx)|*.xlsx",
				DefaultExt = ".xlsx",
				AddExtension = true,
				OverwritePrompt = true,
				FileName = $"Results_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx",
				InitialDirectory = _lastFolder != null && System.IO.Directory.Exists( _lastFolder )
					? _lastFolder
					: Environment.GetFolderPath( Environment.SpecialFolder.Personal ),
			};

			if( dialog.ShowDialog() != true )
				return null;

			// This is remembered for the session only, so the next dialog opens in the same
			// folder.
			_lastFolder = System.IO.Path.GetDirectoryName( dialog.FileName );
			return dialog.FileName;
		}

		private int ShowMessage( string message, OLEMSGICON icon, OLEMSGBUTTON buttons )
		{
			ThreadHelper.ThrowIfNotOnUIThread( nameof( ShowMessage ) );
			return VsShellUtilities.ShowMessageBox( _package, message, "EvraTor",
				icon, buttons, OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST );
		}

		// Status text goes through DTE.StatusBar.
		private static void SetStatusBar( string text )
		{
			ThreadHelper.ThrowIfNotOnUIThread( nameof( SetStatusBar ) );
			try
			{
				if( Microsoft.VisualStudio.Shell.Package.GetGlobalService( typeof( SDTE ) ) is DTE dte )
					dte.StatusBar.Text = text;
			}
			catch
			{
				/* status bar unavailable (no DTE): the message box still says it */
			}
		}
	}
}
