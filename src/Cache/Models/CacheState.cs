namespace EvraTor.Cache.Models
{
    /// <summary>
    /// Stale differs from Ready only in that a DDL event was seen after loading.
    /// </summary>
    internal enum CacheState
    {
        NotLoaded,
        Loading,
        Ready,
        Stale,    // DDL event occurred, data still usable
        Error
    }

    internal enum LinkedLoadState
    {
        NotLoaded,    // no load attempted yet
        Loading,      // load in flight
        Ready,        // loaded, queryable
        Failed        // load failed
    }
}
