namespace EvraTor.SchemaCompare.Engine
{
    /// <summary>The kinds of object a source holds, in the order the compare lists them.</summary>
    public enum SchemaObjectType
    {
        Schema,
        User,
        Role,
        Login,
        LoginMapping,
        UserDefinedType,
        TableType,
        Sequence,
        Synonym,
        Table,
        View,
        Function,
        Procedure,
        Trigger,
        DatabaseTrigger,
        Permissions,
        ExtendedProperties,
        Other
    }

    public enum CompareStatus
    {
        Different,
        LeftOnly,
        RightOnly,
        Identical,
        /// <summary>Identical's other name.</summary>
        Same = Identical
    }

    /// <summary>Where a side's scripts came from.</summary>
    public enum SourceKind
    {
        /// <summary>A folder of scripts, or a single file.</summary>
        Folder,
        /// <summary>A folder laid out as a database tree.</summary>
        DatabaseExplorer,
        DatabaseProject,
        /// <summary>A live database, scripted for the compare.</summary>
        Database,
        Export
    }
}
