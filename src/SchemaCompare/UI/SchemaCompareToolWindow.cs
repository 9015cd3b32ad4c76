using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;

namespace EvraTor.SchemaCompare.UI
{
    /// <summary>
    /// The Schema Compare tool window. The shell identifies it by this Guid, so it must stay
    /// the same.
    /// </summary>
    [Guid("5B0D6E2A-8C47-4F31-9D2E-7A1C3F8B6E90")]
    public sealed class SchemaCompareToolWindow : ToolWindowPane
    {
        public SchemaCompareToolWindow() : base(null)
        {
            Caption = "Schema Compare";
            Content = new SchemaCompareView();
        }

        /// <summary>The view keeps its state in the settings when the window closes.</summary>
        protected override void OnClose()
        {
            (Content as SchemaCompareView)?.SaveState();
            base.OnClose();
        }
    }
}
