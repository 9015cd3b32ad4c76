/*
 * Hosts the Always On dashboard control in a Visual Studio tool window. The control reports server
 * changes through a callback that updates the window caption, and its pinned server key is exposed
 * through IPinnedMonitorPane. On managed disposal the pane removes itself from MonitorWindows
 * before base disposal.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;

namespace EvraTor.Monitoring.AlwaysOn
{
    /// <summary>
    /// The Always On dashboard as a docked tool window.
    /// </summary>
    [Guid("B7E3F1A2-9C4D-4E8F-A1B2-C3D4E5F60007")]
    public sealed class AgMonitorToolWindow : ToolWindowPane, IPinnedMonitorPane
    {
        private const string BaseCaption = "Always On";

        public AgMonitorToolWindow() : base(null)
        {
            Caption = BaseCaption;
            var control = new AgMonitorControl();
            control.CaptionChanged = OnCaptionChanged;
            Content = control;
        }

        internal AgMonitorControl Control => Content as AgMonitorControl;

        int IPinnedMonitorPane.InstanceId { get; set; }
        /// <summary>
        /// Yields null when Content is not an AgMonitorControl.
        /// </summary>
        string IPinnedMonitorPane.PinnedServerKey => Control?.PinnedServerKey;

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                MonitorWindows.Forget(this);
            base.Dispose(disposing);
        }

        private void OnCaptionChanged(string server)
        {
            // A server of "SQL01" gives "Always On — SQL01", while null, empty or whitespace
            // restores "Always On".
            Caption = string.IsNullOrWhiteSpace(server) ? BaseCaption : $"{BaseCaption} — {server}";
        }
    }
}
