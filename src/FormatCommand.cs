using System;

namespace EvraTor
{
    /// <summary>
    /// The editor commands' command set. It must match guidFormatCommandSet in EvraTor.vsct, or the
    /// menu items never reach their handlers.
    /// </summary>
    internal static class FormatCommand
    {
        public static readonly Guid CommandSet = new Guid("af0af0ea-15d8-4321-8a43-4fa68afee858");
    }
}
