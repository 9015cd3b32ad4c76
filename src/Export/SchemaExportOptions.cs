namespace EvraTor.Export
{
    /// <summary>
    /// Which optional parts a schema export carries: the security model and
    /// the create-or-alter form of its create statements.
    /// </summary>
    public sealed class SchemaExportOptions
    {
        /// <summary>
        /// A new instance per access, so changing one caller's options never affects another's.
        /// </summary>
        public static SchemaExportOptions Default => new SchemaExportOptions();

        /// <summary>A pure structural script: no principals, no permissions.</summary>
        public static SchemaExportOptions None => new SchemaExportOptions
        {
            Permissions = false,
            CreateOrAlter = false,
            UsersRolesAssemblies = false,
        };

        /// <summary>
        /// GRANT/DENY/REVOKE.
        /// </summary>
        public bool Permissions { get; set; } = true;

        /// <summary>
        /// Rewrites the create script into CREATE OR ALTER through the token
        /// stream.
        /// </summary>
        public bool CreateOrAlter { get; set; } = true;

        /// <summary>
        /// Users, roles, application roles, assemblies and memberships.
        /// </summary>
        public bool UsersRolesAssemblies { get; set; } = true;
    }
}
