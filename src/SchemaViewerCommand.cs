using System;

namespace EvraTor
{
    /// <summary>
    /// The object commands' command set. It must match guidSchemaViewerCommandSet in EvraTor.vsct,
    /// or the menu items never reach their handlers.
    /// </summary>
    internal static class SchemaViewerCommand
    {
        public static readonly Guid CommandSet = new Guid("27e69fe6-71a8-4f0c-aad2-a7e839a4790e");
    }
}
