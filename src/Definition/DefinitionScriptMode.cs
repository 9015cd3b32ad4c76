namespace EvraTor.Definition
{
    /// <summary>Which DDL verb Script-&gt;Create/ALTER-&gt;... emits for a catalog function or procedure.</summary>
    public enum DefinitionScriptMode
    {
        Create,
        Alter,
        /// <summary>
        /// CreateOrAlter emits one script whether or not the object exists.
        /// </summary>
        CreateOrAlter
    }
}
