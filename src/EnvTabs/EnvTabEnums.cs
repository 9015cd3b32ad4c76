namespace EvraTor.EnvTabs
{
    /// <summary>
    /// How patterns are interpreted.
    /// </summary>
    public enum EnvTabMatchMode
    {
        /// <summary>
        /// Shell-style globs: "*" matches any characters, "?" matches one character.
        /// </summary>
        Wildcard,

        /// <summary>
        /// Full regular expression, applied to the server name or database name.
        /// </summary>
        Regex
    }

    /// <summary>
    /// How servers group their tabs.
    /// </summary>
    public enum EnvTabGrouping
    {
        /// <summary>One tab per environment, shared by every database on its servers.</summary>
        Server,

        /// <summary>One tab per environment per database.</summary>
        ServerAndDatabase
    }

    /// <summary>
    /// The three answers to the "Pin this server to an environment tab" prompt.
    /// </summary>
    public enum NewRuleOutcome
    {
        /// <summary>Save the rule.</summary>
        Create,

        /// <summary>Leave this window alone for now; a later connection will ask again.</summary>
        NotNow,

        /// <summary>Remember the server and never ask about it again.</summary>
        Never
    }
}
