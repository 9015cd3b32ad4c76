using System;
using EvraTor.Cache.Models;

namespace EvraTor.IntelliSense
{
    internal static class UpdateTemplateBuilder
    {
        /// <summary>
        /// False for the columns SQL Server fills itself: identity, computed, rowversion
        /// (timestamp) and a temporal table's period columns.
        /// </summary>
        public static bool IsSettable(CachedColumn column) =>
            column != null && !column.IsIdentity && !column.IsComputed && !column.IsGeneratedAlways
            && !string.Equals(column.DataType, "timestamp", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(column.DataType, "rowversion", StringComparison.OrdinalIgnoreCase);
    }
}
