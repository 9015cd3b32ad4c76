/*
 * Hosts the Always On dashboard control in a Visual Studio tool window pane. It keeps the window
 * caption in step with the server the control reports, and exposes the control's pinned server key
 * through IPinnedMonitorPane. On disposal the pane passes itself to MonitorWindows.Forget.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;

namespace EvraTor.Monitoring.AlwaysOn
{
    /// <summary>
    /// The "Always On" tool window. A thin host: all dashboard content lives
    /// in <see cref="AgMonitorControl"/>.
    /// </summary>
    [Guid("B7E3F1A2-9C4D-4E8F-A1B2-C3D4E5F60007")]
    public sealed class AgMonitorToolWindow : ToolWindowPane, IPinnedMonitorPane
    {
        private const string BaseCaption = "Always On";

        public AgMonitorToolWindow() : base(null)
        {
            Caption = BaseCaption;
            AgMonitorControl control = new AgMonitorControl();
            // An empty or whitespace server restores the bare caption; "SQL01" gives "Always On —
            // SQL01".
            control.CaptionChanged = server =>
                Caption = string.IsNullOrWhiteSpace(server) ? BaseCaption
                                                            : BaseCaption + " — " + server;
            Content = control;
        }

        internal AgMonitorControl Control
        {
            // Yields null if Content is not an AgMonitorControl, so the null-conditional below
            // then returns a null key.
            get { return Content as AgMonitorControl; }
        }

        int IPinnedMonitorPane.InstanceId { get; set; }
        string IPinnedMonitorPane.PinnedServerKey { get { return Control?.PinnedServerKey; } }

        protected override void Dispose(bool disposing)
        {
            // Runs only on explicit disposal, never from a finalizer.
            if (disposing) MonitorWindows.Forget(this);
            base.Dispose(disposing);
        }
    }
}
