using System;

namespace EvraTor.ResultsGrid.Find
{
    /// <summary>
    /// The results-grid commands' command set. It must match guidGridFindCommandSet in
    /// EvraTor.vsct, or the menu items never reach their handlers.
    /// </summary>
    internal static class GridFindCommand
    {
        public static readonly Guid CommandSet = new Guid("e71b0c49-f140-4cd8-ad59-1f0522b74635");
    }
}
