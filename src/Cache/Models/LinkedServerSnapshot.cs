using System;
using System.Collections.Generic;

namespace EvraTor.Cache.Models
{
    /// <summary>A linked server as configured on the server.</summary>
    internal sealed class LinkedServerInfo
    {
        /// <summary>
        /// The linked server's name as configured.
        /// </summary>
        public string Name { get; set; }
        /// <summary>The product name of the linked server.</summary>
        public string Product { get; set; }
        /// <summary>The OLE DB provider name.</summary>
        public string Provider { get; set; }
        /// <summary>The remote data source.</summary>
        public string DataSource { get; set; }
        /// <summary>Whether data access is enabled.</summary>
        public bool IsDataAccessEnabled { get; set; }
        /// <summary>Whether RPC out is enabled.</summary>
        public bool IsRpcOutEnabled { get; set; }
        /// <summary>The product when set, otherwise the provider, otherwise empty.</summary>
        public string Description => !string.IsNullOrWhiteSpace(Product) ? Product : (Provider ?? "");
    }

    /// <summary>An object on a linked server.</summary>
    internal sealed class LinkedObject
    {
        /// <summary>
        /// Schema of the remote object.
        /// </summary>
        public string Schema { get; set; }
        /// <summary>
        /// Name of the remote object.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Object type as reported for the remote object.
        /// </summary>
        public string Type { get; set; }
    }

    /// <summary>
    /// What has been loaded so far for one linked server.
    /// </summary>
    internal sealed class LinkedServerSnapshot
    {
        public LinkedServerInfo Server { get; set; }

        /// <summary>
        /// Set apart from the objects state of each database, so one database can fail while the
        /// list of databases has loaded.
        /// </summary>
        public LinkedLoadState DatabasesState { get; set; }
        /// <summary>
        /// The failure message when DatabasesState is Failed.
        /// </summary>
        public string DatabasesError { get; set; }
        /// <summary>
        /// When the database list was loaded, in UTC; null while it has not been.
        /// </summary>
        public DateTime? DatabasesLoadedUtc { get; set; }
        /// <summary>Empty until the databases have been loaded.</summary>
        public IReadOnlyList<LinkedDatabaseSnapshot> Databases { get; set; } = Array.Empty<LinkedDatabaseSnapshot>();
    }

    /// <summary>
    /// What has been loaded so far for one database on a linked server.
    /// </summary>
    internal sealed class LinkedDatabaseSnapshot
    {
        public string Name { get; set; }

        /// <summary>
        /// Load state of this database's objects; the counts below are only meaningful once it is
        /// Ready.
        /// </summary>
        public LinkedLoadState ObjectsState { get; set; }
        public string ObjectsError { get; set; }
        public int TableCount { get; set; }
        public int ViewCount { get; set; }
        public int OtherCount { get; set; }
        /// <summary>
        /// How many tables have had their columns loaded, out of TableCount.
        /// </summary>
        public int TablesWithColumns { get; set; }
    }
}
