using EvraTor.Settings;

namespace EvraTor.Formatting
{
    /// <summary>
    /// The general formatter options, shared by every formatting command and the star expansion.
    /// Each field has an explicit default because several enums do not put a neutral value first.
    /// </summary>
    public sealed class FormatterOptions
    {
        /// <summary>The generator writes every keyword anew, so Unchanged keeps its upper case.</summary>
        public CasingOption KeywordCase { get; set; } = CasingOption.Upper;
        public CasingOption BuiltInFunctionCase { get; set; } = CasingOption.Upper;
        public IndentStyleOption IndentStyle { get; set; } = IndentStyleOption.Spaces;
        public int IndentSize { get; set; } = 4;
        public SelectColumnLayoutOption SelectColumnLayout { get; set; } = SelectColumnLayoutOption.StackedIndented;
        public WhereConditionLayoutOption WhereConditionLayout { get; set; } = WhereConditionLayoutOption.NewLinePerCondition;
        public JoinLayoutOption JoinLayout { get; set; } = JoinLayoutOption.NewLine;
        public CommaPositionOption CommaPosition { get; set; } = CommaPositionOption.TrailingComma;
        /// <summary>With leading commas, the first item keeps the indent the others have after their comma.</summary>
        public bool LeadingCommaKeepIndent { get; set; }
        /// <summary>The generator cannot drop AS, so NoAS leaves aliases as written.</summary>
        public AliasStyleOption AliasStyle { get; set; } = AliasStyleOption.AS;
        public BracketQuotingOption BracketQuoting { get; set; } = BracketQuotingOption.Unchanged;

        /// <summary>The options saved in the settings, or the defaults.</summary>
        public static FormatterOptions Load() => EvraTorSettings.Load().FormatterOptions ?? new FormatterOptions();
    }
}
