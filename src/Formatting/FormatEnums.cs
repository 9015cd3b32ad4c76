namespace EvraTor.Formatting
{
    // Controls how comma-separated column items are displayed in SELECT statements
    public enum SelectColumnLayoutOption
    {
        /// <summary>
        /// The first member of each of these enums is its default(T) value.
        /// </summary>
        SameLine,
        StackedIndented,
        StackedAligned,
        StackedFirstOnNewLine
    }

    // Controls whether JOIN keywords start on a new line or stay on the same line as the preceding text
    public enum JoinLayoutOption
    {
        NewLine,
        SameLine
    }

    // Controls whether WHERE conditions (AND/OR) each start on a new line
    public enum WhereConditionLayoutOption
    {
        NewLinePerCondition,
        Inline
    }

    // Controls casing of SQL keywords
    public enum CasingOption
    {
        /// <summary>
        /// Upper is the default here; only some of these enums put Unchanged first.
        /// </summary>
        Upper,
        Lower,
        Unchanged
    }

    // Controls how columns with aliases are written
    public enum AliasStyleOption
    {
        AS,
        NoAS,
        Unchanged,
        ColumnEquals
    }

    // Controls whether tables/columns are wrapped in [brackets]
    public enum BracketQuotingOption
    {
        Unchanged,
        AddBrackets,
        RemoveBrackets
    }

    // Controls how CASE WHEN expressions are laid out
    public enum CaseWhenLayoutOption
    {
        Unchanged,
        Stacked,
        WhenAligned
    }

    // Controls whether commas go at the end or beginning of line
    public enum CommaPositionOption
    {
        TrailingComma,
        LeadingComma
    }

    // Controls whether indentation uses tabs or spaces
    public enum IndentStyleOption
    {
        /// <summary>
        /// No Unchanged member, so the default is Tabs; IndentConversion handles leaving
        /// indentation alone.
        /// </summary>
        Tabs,
        Spaces
    }

    // Controls whether semicolons are inserted after each statement
    public enum SemicolonOption
    {
        /// <summary>
        /// Always is this enum's default(T), not Unchanged.
        /// </summary>
        Always,
        Never,
        Unchanged
    }

    // Controls how existing leading-whitespace indentation is converted
    public enum IndentConversion
    {
        Unchanged,
        Tabs,
        Spaces
    }

    public enum InsertTemplateStyleOption
    {
        Values,
        SelectAssign
    }
}
