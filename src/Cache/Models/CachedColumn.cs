namespace EvraTor.Cache.Models
{
    /// <summary>One column of a table, view or table-valued function, as the caches hold it.</summary>
    internal sealed class CachedColumn
    {
        public string SchemaName { get; set; }
        public string TableName { get; set; }
        public string ColumnName { get; set; }
        /// <summary>1-based position in the table, so a list can be shown in table order.</summary>
        public int Ordinal { get; set; }
        public string DataType { get; set; }
        public bool IsNullable { get; set; }
        /// <summary>The flags below mark columns an INSERT or UPDATE cannot set.</summary>
        public bool IsIdentity { get; set; }
        public bool IsComputed { get; set; }
        /// <summary>A temporal table's period column (GENERATED ALWAYS AS ROW START / END).</summary>
        public bool IsGeneratedAlways { get; set; }
    }
}
