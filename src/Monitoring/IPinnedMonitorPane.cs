namespace EvraTor.Monitoring
{
    /// <summary>
    /// Associates a monitoring pane with a specific SQL connection so its probes run
    /// against that instance.
    /// </summary>
    internal interface IPinnedMonitorPane
    {
        /// <summary>The SQL instance this pane is bound to.</summary>
        int InstanceId { get; set; }

        /// <summary>Stable server identity, for matching an existing pane.</summary>
        string PinnedServerKey { get; }
    }
}
