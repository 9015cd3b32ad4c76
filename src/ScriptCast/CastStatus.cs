namespace EvraTor.ScriptCast
{
    /// <summary>Where one database's run of a cast stands.</summary>
    internal enum CastStatus
    {
        /// <summary>New runs start here, and a run the runner never started stays here.</summary>
        Pending,
        /// <summary>Pending's other name: waiting for its turn.</summary>
        Queued = Pending,
        Connecting,
        Running,
        Succeeded,
        Failed,
        Cancelled
    }

    /// <summary>What became of a run's transaction; None for a run outside one.</summary>
    internal enum TxOutcome
    {
        None,
        Open,
        Committed,
        RolledBack,
        CommitFailed,
        /// <summary>The connection dropped during COMMIT, so whether it took is not known.</summary>
        CommitUnknown,
        /// <summary>The transaction ended before it was committed or rolled back.</summary>
        Lost
    }
}
