/*
 * Defines the Script Library tool window pane, captioned "Script Library" and showing a
 * ScriptLibraryControl; its Guid identifies the pane.
 */
using Microsoft.VisualStudio.Shell;
using System;
using System.Runtime.InteropServices;

namespace EvraTor.ScriptLibrary
{
    [Guid("D4A1C2E3-5B6F-4A8D-9C1E-2F3A4B5C6D7E")]
    public sealed class ScriptLibraryToolWindow : ToolWindowPane
    {
        public ScriptLibraryToolWindow() : base(null)
        {
            this.Caption = "Script Library";
            this.Content = new ScriptLibraryControl();
        }
    }
}
