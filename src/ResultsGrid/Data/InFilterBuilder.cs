using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace EvraTor.ResultsGrid.Data
{
	/// <summary>
	/// Picks literals of one column value and renders them as a complete
	/// <c>IN (...)</c> predicate for the filter editor, one per line
	/// so the inserted filter reads as a list the user can keep editing.
	/// </summary>
	public static class InFilterBuilder
	{
		/// <summary>
		/// Renders <paramref name="values"/> as <c>IN ( ... )</c> for a column of
		/// SQL type <paramref name="sqlType"/>, or <c>null</c> when there is
		/// nothing to pick (no values at all, or nothing but NULL).
		/// </summary>
		/// <remarks>
		/// Numeric and binary types go in bare and everything else is quoted.
		/// Strings are <c>N'</c>-prefixed when a value holds a non-ASCII character
		/// and the column is a Unicode kind (<c>nchar</c>, <c>nvarchar</c>,
		/// <c>ntext</c>, <c>sysname</c>, <c>xml</c>), <c>'</c>-prefixed otherwise.
		/// An empty value is a valid value, never a NULL.
		/// <para>
		/// When <paramref name="sqlType"/> is unknown the literal kind is guessed
		/// from the values themselves instead: all of them recognisable as a
		/// number means bare numbers. The guess is deliberately conservative — a
		/// leading zero (<c>'007'</c> is a code, not a number) or anything
		/// unparsable falls back to quoted.
		/// </para>
		/// </remarks>
		public static string Build( IEnumerable<string> values, string sqlType )
		{
			var picked = new List<string>();
			// An empty string is kept as a value. Only null is dropped.
			foreach( var value in values )
				if( value != null ) // NULL never makes it into IN
					picked.Add( value );

			if( picked.Count == 0 )
				return null;

			string baseType = BaseType( sqlType );
			// A known type decides on its own; the values are inspected only when no type is
			// given. An unlisted type such as date is therefore quoted, even if every value looks
			// numeric.
			bool unquoted = baseType != null ? UnquotedTypes.Contains( baseType ) : AllLookNumeric( picked );
			bool unicode = baseType != null && UnicodeTypes.Contains( baseType );

			var sb = new StringBuilder( "IN (\r\n" );
			for( int i = 0; i < picked.Count; i++ )
			{
				// Bare values are trimmed, because the number check also trims them. Quoted values
				// keep their whitespace, since it is part of the string.
				sb.Append( "    " ).Append( unquoted ? picked[ i ].Trim() : Quote( picked[ i ], unicode ) );
				sb.Append( i < picked.Count - 1 ? ",\r\n" : "\r\n" );
			}
			return sb.Append( ')' ).ToString();
		}

		// "nvarchar(50)" → "nvarchar"; null / empty → null (unknown), so the
		// caller falls back to inferring from the values.
		internal static string BaseType( string sqlType )
		{
			if( string.IsNullOrWhiteSpace( sqlType ) )
				return null;
			string type = sqlType.Trim();
			int paren = type.IndexOf( '(' );
			// Requiring paren > 0 means a string that begins with "(" stays whole rather than
			// becoming an empty base type.
			return ( paren > 0 ? type.Substring( 0, paren ) : type ).Trim();
		}

		private static string Quote( string value, bool unicode )
		{
			bool prefix = false;
			if( unicode )
			{
				foreach( char ch in value )
				{
					// Any char above 127, including either half of a surrogate pair, counts as
					// non-ASCII. Pure-ASCII values in a Unicode column therefore keep a plain
					// quote.
					if( ch > 127 )
					{
						prefix = true;
						break;
					}
				}
			}
			// Embedded quotes are doubled, so O'Brien becomes 'O''Brien'.
			return ( prefix ? "N'" : "'" ) + value.Replace( "'", "''" ) + "'";
		}

		private static bool AllLookNumeric( List<string> values )
		{
			foreach( var raw in values )
			{
				string value = raw.Trim();
				// Thousands separators and currency are not allowed, so "1,000" is quoted. The
				// exponent is allowed, so "1e3" is bare.
				if( value.Length == 0 || !decimal.TryParse( value,
					NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent,
					CultureInfo.InvariantCulture, out _ ) )
					return false;

				// '007' is a code, not 7, so a value whose digits start with a
				// zero keeps the quotes unless the zero is followed by the
				// decimal point.
				string unsigned = value.TrimStart( '-', '+' );
				// "0.5" and "-0.5" stay numeric, while "007" and "-01" force quoting. A lone "0"
				// has length 1 and passes.
				if( unsigned.Length > 1 && unsigned[ 0 ] == '0' && unsigned[ 1 ] != '.' )
					return false;
			}
			return true;
		}

		// -------------------------------------------------- SQL type classes

		// Types not listed here, sql_variant among them, are quoted.
		private static readonly HashSet<string> UnquotedTypes = new HashSet<string>( StringComparer.OrdinalIgnoreCase )
		{
			"bit", "tinyint", "smallint", "int", "bigint", "decimal", "numeric",
			"money", "smallmoney", "float", "real",
			"binary", "varbinary", "image", "timestamp", "rowversion",
		};

		private static readonly HashSet<string> UnicodeTypes = new HashSet<string>( StringComparer.OrdinalIgnoreCase )
		{
			"nchar", "nvarchar", "ntext", "sysname", "xml",
		};
	}
}
