/*
 * Holds one database to run against and its server's connection string, which CastRunner copies
 * before setting the database as the initial catalog.
 */
namespace EvraTor.ScriptCast
{
    internal sealed class CastTarget
    {
        public CastTarget(string server, string database, string serverConnectionString)
        {
            Server = server;
            Database = database;
            ServerConnectionString = serverConnectionString;
        }

        public string Server { get; }
        public string Database { get; }
        public string ServerConnectionString { get; }
    }
}
