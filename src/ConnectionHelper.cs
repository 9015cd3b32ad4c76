using EvraTor.ScriptCast;
using Microsoft.Data.SqlClient;

namespace EvraTor
{
    /// <summary>The active query window's connection, as the commands that read the database need it.</summary>
    internal static class ConnectionHelper
    {
        /// <summary>Null when the active window is not connected, or SSMS is not there.</summary>
        public static string GetActiveConnectionString() =>
            ServiceCacheProxy.BuildConnectionString(ServiceCacheProxy.GetActiveUIConnectionInfo());

        /// <summary>The database the active window is on; null when it is not connected.</summary>
        public static string GetCurrentDatabaseName()
        {
            var connectionString = GetActiveConnectionString();
            if (string.IsNullOrEmpty(connectionString))
                return null;
            var database = new SqlConnectionStringBuilder(connectionString).InitialCatalog;
            return string.IsNullOrEmpty(database) ? null : database;
        }

        /// <summary>
        /// A server name as SSMS hands it over, in the one spelling the package compares with, so
        /// "tcp:Host,1433" and "host" name the same server.
        /// </summary>
        public static string NormalizeHarvestedDataSource(string dataSource) => CastServerName.Normalize(dataSource);
    }
}
