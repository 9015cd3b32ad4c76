namespace EvraTor.Comments
{
    /// <summary>
    /// Kinds of comment mark: the marks the picker manages, then the structural parts of a
    /// procedure banner that are coloured on their own.
    /// </summary>
    public enum CommentMarkKind
    {
        /// <summary>
        /// Alert to Highlight are the picker's marks; every member after them is a banner part.
        /// </summary>
        Alert,
        Query,
        Task,
        Highlight,

        // Banner structure
        BannerRule,           // the frame lines and inline rules
        BannerPrefix,         // the star gutter of a banner field line
        BannerLabel,          // the field name inside a banner field line
        BannerPunctuation,    // the colon that closes a banner field label
        BannerProse,          // a banner field's free-text value
        BannerSection,        // block headings
        BannerColumnHeader,
        /// <summary>
        /// Pairs with BannerColumnHeader, the row the dashes sit under.
        /// </summary>
        BannerDashes,         // the dash underline under a column header
        BannerDate,
        BannerAuthor,
        BannerTicket,
        BannerDescription     // the title line of the banner
    }

    public enum CommentScheme
    {
        StructuralFade,
        LedgerColumns,
        MonochromeRamp,
        SemanticMirror,
        TintedBanner
    }
}
