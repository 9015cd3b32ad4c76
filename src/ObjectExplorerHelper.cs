/*
 * Reaches SSMS's Object Explorer only through reflection. Service finds the service type by name
 * and asks a cached service provider first, then the global one. ServerNodes reads the root nodes
 * of its tree, and Invoke calls a one-argument method by name, logging and returning null on
 * failure. GetObjectExplorerServers reads each server node's connection. RevealAsync runs on the
 * UI thread: it finds the server node, may connect it, builds a URN from the database and
 * ObjectUrn, selects the closest node found and can expand it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using EvraTor.Diagnostics;
using EvraTor.ScriptCast;
using Microsoft.VisualStudio.Shell;

namespace EvraTor
{
    /// <summary>
    /// SSMS's Object Explorer, reached by reflection through its IObjectExplorerService: the
    /// connected servers, and selecting an object's node. Without Object Explorer every member
    /// answers as if nothing were connected.
    /// </summary>
    internal static class ObjectExplorerHelper
    {
        private const string ServiceTypeName = "Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer.IObjectExplorerService";

        /// <summary>
        /// Found means the object's own node was selected, and Partial means its database was
        /// selected instead; Unavailable covers a missing service and any exception.
        /// </summary>
        internal enum RevealOutcome { Found, Partial, DatabaseNotFound, ServerNotConnected, Unavailable }

        internal sealed class ServerInfo
        {
            public string ServerName { get; set; }
            /// <summary>Null when Object Explorer gives no connection details for the server.</summary>
            public string ConnectionString { get; set; }
        }

        /// <summary>The servers connected in Object Explorer, in its order.</summary>
        public static List<ServerInfo> GetObjectExplorerServers() =>
            ServerNodes(Service()).Select(n => new ServerInfo
            {
                ServerName = n.Name,
                ConnectionString = ServiceCacheProxy.GetProperty(ServiceCacheProxy.GetProperty(n.Node, "Connection"), "ConnectionString") as string
            }).ToList();

        /// <summary>
        /// Selects the object's node under the server. A server that is not connected is connected
        /// first when <paramref name="allowSyncCallback"/> lets Object Explorer call back into its
        /// connect dialog; where the object's node is missing, its database is selected instead.
        /// </summary>
        public static async Task<RevealOutcome> RevealAsync(string server, SchemaQueryService.ResolvedObject obj,
            object uiConnectionInfo, bool allowSyncCallback, bool expand)
        {
            // Object Explorer is touched only after switching to the main thread.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            try
            {
                var service = Service();
                if (service == null)
                    return RevealOutcome.Unavailable;

                // The tuple default has a null Name, which is how a missing match shows in the
                // checks below.
                var match = ServerNodes(service).FirstOrDefault(n => CastServerName.Same(n.Name, server));
                // Only when allowed and given connection info is a missing server connected, after
                // which the nodes are read again.
                if (match.Name == null && allowSyncCallback && uiConnectionInfo != null)
                {
                    Invoke(service, "ConnectToServer", uiConnectionInfo);
                    match = ServerNodes(service).FirstOrDefault(n => CastServerName.Same(n.Name, server));
                }
                if (match.Name == null)
                    return RevealOutcome.ServerNotConnected;

                // Urn doubles any quotes; for server SRV and database Sales this gives
                // Server[@Name='SRV']/Database[@Name='Sales'].
                string databaseUrn = $"Server[@Name='{Urn(match.Name)}']/Database[@Name='{Urn(obj.Database)}']";
                var node = Invoke(service, "FindNode", databaseUrn + "/" + ObjectUrn(obj));
                var outcome = RevealOutcome.Found;
                // With no node for the object, the database node is tried, so the tree still lands
                // on the object's database.
                if (node == null)
                {
                    node = Invoke(service, "FindNode", databaseUrn);
                    if (node == null)
                        return RevealOutcome.DatabaseNotFound;
                    outcome = RevealOutcome.Partial;
                }

                // Synchronising the tree selects the node, which the expand step then reads back
                // as SelectedNode.
                Invoke(service, "SynchronizeTree", node);
                if (expand)
                {
                    var selected = ServiceCacheProxy.GetProperty(ServiceCacheProxy.GetProperty(service, "Tree"), "SelectedNode");
                    // A parameterless Expand is looked up by reflection; without one, nothing is
                    // expanded.
                    selected?.GetType().GetMethod("Expand", Type.EmptyTypes)?.Invoke(selected, null);
                }
                return outcome;
            }
            catch (Exception ex)
            {
                // Any exception, including one from a null obj, is logged and reported as
                // Unavailable.
                EvraTorLog.Warning("ObjectExplorer", "Revealing " + obj?.QualifiedName + " failed", ex);
                return RevealOutcome.Unavailable;
            }
        }

        /// <summary>The URN step of an object below its database, e.g. Table[@Name='t' and @Schema='dbo'].</summary>
        internal static string ObjectUrn(SchemaQueryService.ResolvedObject obj)
        {
            string Step(string kind, string schema, string name) => $"{kind}[@Name='{Urn(name)}' and @Schema='{Urn(schema)}']";
            switch (obj.Type)
            {
                // The type codes are sys.objects codes. A trigger's node sits under its parent
                // table, so its step uses the parent's schema and name: trigger trg on dbo.Orders
                // gives Table[@Name='Orders' and @Schema='dbo']/Trigger[@Name='trg'].
                case "TR": return Step("Table", obj.ParentSchema, obj.ParentName) + $"/Trigger[@Name='{Urn(obj.Name)}']";
                case "V": return Step("View", obj.Schema, obj.Name);
                case "P": case "PC": return Step("StoredProcedure", obj.Schema, obj.Name);
                case "X": return Step("ExtendedStoredProcedure", obj.Schema, obj.Name);
                case "FN": case "IF": case "TF": case "FS": case "FT": return Step("UserDefinedFunction", obj.Schema, obj.Name);
                case "SN": return Step("Synonym", obj.Schema, obj.Name);
                // Any other code, tables included, is looked up as a table.
                default: return Step("Table", obj.Schema, obj.Name);
            }
        }

        /// <summary>
        /// Doubles single quotes for the URN string literal, so O'Brien becomes O''Brien; null
        /// gives an empty string.
        /// </summary>
        private static string Urn(string value) => (value ?? "").Replace("'", "''");

        private static object Service()
        {
            // Without the service type there is no service, and callers get null.
            var type = ServiceCacheProxy.FindType(ServiceTypeName);
            if (type == null)
                return null;
            return (ServiceCacheProxy.GetServiceCacheMember("ServiceProvider") as IServiceProvider)?.GetService(type)
                ?? Package.GetGlobalService(type);
        }

        /// <summary>The server nodes at the root of Object Explorer's tree.</summary>
        private static List<(string Name, object Node)> ServerNodes(object service)
        {
            var result = new List<(string, object)>();
            // If the tree or its nodes cannot be read as a sequence, no servers are returned.
            if (!(ServiceCacheProxy.GetProperty(ServiceCacheProxy.GetProperty(service, "Tree"), "Nodes") is IEnumerable nodes))
                return result;
            foreach (var node in nodes)
            {
                var name = ServiceCacheProxy.GetProperty(ServiceCacheProxy.GetProperty(node, "Connection"), "ServerName") as string;
                // Nodes without a server name are left out.
                if (!string.IsNullOrEmpty(name))
                    result.Add((name, node));
            }
            return result;
        }

        private static object Invoke(object target, string method, object argument)
        {
            try
            {
                // Public instance methods are searched first, then interface methods, which also
                // reaches members implemented explicitly. The first one-parameter method of that
                // name whose parameter type accepts the argument is called. No match, or a void
                // method, gives null.
                return target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .Concat(target.GetType().GetInterfaces().SelectMany(i => i.GetMethods()))
                    .FirstOrDefault(m => m.Name == method && m.GetParameters().Length == 1
                                         && m.GetParameters()[0].ParameterType.IsInstanceOfType(argument))
                    ?.Invoke(target, new[] { argument });
            }
            catch (Exception ex)
            {
                // Failures are logged at Info level and read as null, so a failing FindNode looks
                // the same as a node not found.
                EvraTorLog.Info("ObjectExplorer", $"{method} failed: {ex.InnerException?.Message ?? ex.Message}");
                return null;
            }
        }
    }
}
