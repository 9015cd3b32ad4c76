using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using EvraTor.ResultsGrid.Data;
using MiniExcelLibs;
using MiniExcelLibs.Attributes;
using MiniExcelLibs.OpenXml;

namespace EvraTor.ResultsGrid
{
	/// <summary>The cells read from a grid: display strings, null for NULL, with each column's SQL type.</summary>
	internal sealed class ResultGridData
	{
		public string[] ColumnNames { get; set; }
		/// <summary>As the grid names them, e.g. "decimal(18,2)"; null where unknown.</summary>
		public string[] SqlTypes { get; set; }
		public List<string[]> Rows { get; } = new List<string[]>();
	}

	internal sealed class XlsxWriteResult
	{
		public int Rows { get; set; }
		public int Columns { get; set; }
		/// <summary>Text cells cut to Excel's limit.</summary>
		public int TruncatedCells { get; set; }
		/// <summary>Date/time values cut to the millisecond, the finest time Excel keeps.</summary>
		public int TruncatedTimes { get; set; }
	}

	/// <summary>
	/// Writes grid data as one .xlsx sheet: a header row, then numbers and dates typed from their
	/// SQL types so Excel can sum and sort them, text as text, NULL as an empty cell. The file
	/// format is MiniExcel's work.
	/// </summary>
	internal static class XlsxWriter
	{
		internal const int MaxCellText = 32767;

		private static readonly HashSet<string> WholeNumbers = new HashSet<string>( StringComparer.OrdinalIgnoreCase ) { "bit", "tinyint", "smallint", "int", "bigint" };
		private static readonly HashSet<string> ExactNumbers = new HashSet<string>( StringComparer.OrdinalIgnoreCase ) { "decimal", "numeric", "money", "smallmoney" };
		private static readonly HashSet<string> FloatNumbers = new HashSet<string>( StringComparer.OrdinalIgnoreCase ) { "float", "real" };
		private static readonly HashSet<string> DateTimes = new HashSet<string>( StringComparer.OrdinalIgnoreCase ) { "date", "datetime", "datetime2", "smalldatetime" };
		/// <summary>Excel's built-in date format hides the time of day, so date-time columns get their own.</summary>
		private const string DateTimeFormat = "yyyy-mm-dd hh:mm:ss.000";

		public static XlsxWriteResult Write( Stream stream, ResultGridData data, string sheetName )
		{
			var result = new XlsxWriteResult { Rows = data.Rows.Count, Columns = data.ColumnNames.Length };
			var keys = new string[ data.ColumnNames.Length ];
			var types = new string[ keys.Length ];
			var header = new Dictionary<string, object>();
			var dateColumns = new List<DynamicExcelColumn>();
			for( int c = 0; c < keys.Length; c++ )
			{
				// Grid columns may share a name, so the sheet's own keys are positional and the
				// names go in as the first row.
				keys[ c ] = "c" + c;
				header[ keys[ c ] ] = data.ColumnNames[ c ] ?? "";
				types[ c ] = InFilterBuilder.BaseType( data.SqlTypes?[ c ] ) ?? "";
				if( DateTimes.Contains( types[ c ] ) )
					dateColumns.Add( new DynamicExcelColumn( keys[ c ] ) { Format = DateTimeFormat, Width = DateTimeFormat.Length } );
			}

			var rows = new List<Dictionary<string, object>>( data.Rows.Count + 1 ) { header };
			foreach( string[] cells in data.Rows )
			{
				var row = new Dictionary<string, object>();
				for( int c = 0; c < keys.Length; c++ )
					row[ keys[ c ] ] = Value( cells[ c ], types[ c ], result );
				rows.Add( row );
			}

			MiniExcel.SaveAs( stream, rows, printHeader: false, sheetName: sheetName,
				configuration: new OpenXmlConfiguration { DynamicColumns = dateColumns.ToArray() } );
			return result;
		}

		private static object Value( string text, string type, XlsxWriteResult result )
		{
			if( text == null )
				return null;
			var invariant = CultureInfo.InvariantCulture;
			if( WholeNumbers.Contains( type ) && long.TryParse( text, NumberStyles.Integer, invariant, out long whole ) )
				return whole;
			if( ExactNumbers.Contains( type ) && decimal.TryParse( text, NumberStyles.Number, invariant, out decimal exact ) )
				return exact;
			if( FloatNumbers.Contains( type ) && double.TryParse( text, NumberStyles.Float, invariant, out double real ) )
				return real;
			if( DateTimes.Contains( type ) && DateTime.TryParse( text, invariant, DateTimeStyles.None, out DateTime when ) )
			{
				long below = when.Ticks % TimeSpan.TicksPerMillisecond;
				if( below != 0 )
					result.TruncatedTimes++;
				return when.AddTicks( -below );
			}
			if( text.Length > MaxCellText )
			{
				result.TruncatedCells++;
				return text.Substring( 0, MaxCellText );
			}
			return text;
		}
	}
}
