using System;

namespace EvraTor.IntelliSense
{
    /// <summary>
    /// The position a T-SQL keyword can occupy. A keyword carries a bitmask of these in
    /// sql-keywords.txt; the highlighter colours it and IntelliSense filters the dropdown to it.
    /// </summary>
    [Flags]
    internal enum KeywordContext
    {
        None                = 0,

        /// <summary>
        /// Each context is one bit so they combine. Values are stored as bitmasks in
        /// sql-keywords.txt, so renumbering changes what existing entries mean.
        /// </summary>
        StatementStart      = 1 << 0,
        AfterSelect         = 1 << 1,
        AfterFrom           = 1 << 2,
        AfterWhere          = 1 << 3,
        AfterGroupBy        = 1 << 4,
        AfterOrderBy        = 1 << 5,
        Expression          = 1 << 6,
        Block               = 1 << 7,
        AfterJoin           = 1 << 8,
        AfterInsert         = 1 << 9,
        AfterUpdate         = 1 << 10,
        AfterSet            = 1 << 11,
        /// <summary>
        /// Left out of General, so a keyword flagged General never shows in this context.
        /// </summary>
        AfterIsolationLevel = 1 << 12,

        /// <summary>Every context except AfterIsolationLevel.</summary>
        General             = StatementStart | AfterSelect | AfterFrom | AfterWhere | AfterGroupBy
                            | AfterOrderBy | Expression | Block | AfterJoin | AfterInsert | AfterUpdate | AfterSet
    }

    /// <summary>
    /// A SQL completion source whose dropdown is built per argument position: a
    /// DATEADD/DATEDIFF/DATEPART datepart, or a CREATE TABLE/CAST/CONVERT/&#64;var data type.
    /// </summary>
    internal enum SqlArgKind
    {
        /// <summary>
        /// None means no per-argument dropdown applies.
        /// </summary>
        None,
        /// <summary>Any position expecting a column type.</summary>
        DataType,
        /// <summary>First argument of DATEADD/DATEDIFF/DATEPART/DATENAME.</summary>
        DatePart
    }
}
