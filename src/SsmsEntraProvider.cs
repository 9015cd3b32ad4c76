using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace EvraTor
{
    /// <summary>
    /// Reuses the Microsoft Entra (Azure AD MFA) provider that SSMS has already registered with Microsoft.Data.SqlClient.
    ///
    /// The provider is reached through reflection because SSMS registers it in a separate copy of
    /// SqlClient. Its types are therefore different Type objects, the parameter object has to be
    /// built against the SqlClient that SSMS loaded, and the plug-in's own SqlClient types are never
    /// passed to that provider.
    /// </summary>
    internal static class SsmsEntraProvider
    {
        private static object? _provider;

        public static async Task<SqlAuthenticationToken> AcquireTokenAsync(
            SqlAuthenticationParameters parameters, string userId, CancellationToken cancellationToken)
        {
            // Cancellation is checked only here; once the provider is invoked the token is not
            // passed on.
            cancellationToken.ThrowIfCancellationRequested();

            var provider = FindProvider()
                ?? throw new InvalidOperationException(
                    "SSMS's Microsoft Entra MFA sign-in provider was not found in this SSMS build, so this connection cannot reuse its sign-in.");

            // SSMS's provider derives from the SqlAuthenticationProvider of the SqlClient copy
            // that registered it, so the base type's assembly identifies which copy to build the
            // parameters against.
            var sqlClient = provider.GetType().BaseType?.Assembly;
            if (sqlClient == null)
            {
                throw new InvalidOperationException("SSMS's Entra provider has no SqlClient base type.");
            }

            // Passing true makes a missing type throw here rather than return null further down.
            var paramsType = sqlClient.GetType("Microsoft.Data.SqlClient.SqlAuthenticationParameters", true)!;
            var methodType = sqlClient.GetType("Microsoft.Data.SqlClient.SqlAuthenticationMethod", true)!;
            var activeDirectoryInteractive = Enum.Parse(methodType, nameof(SqlAuthenticationMethod.ActiveDirectoryInteractive));

            // Constructed in SSMS's SqlClient so the type is one its provider accepts.
            var theirParameters = Activator.CreateInstance(
                paramsType,
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance,
                null,
                new object?[]
                {
                    activeDirectoryInteractive,         // authenticationMethod
                    parameters.ServerName,              // serverName
                    parameters.DatabaseName,            // databaseName
                    parameters.Resource,                // resource
                    parameters.Authority,               // authority
                    string.IsNullOrEmpty(parameters.UserId) ? userId : parameters.UserId,
                    null,                               // password
                    parameters.ConnectionId,
                    parameters.ConnectionTimeout,
                },
                null)!;

            var acquire = provider.GetType().GetMethod("AcquireTokenAsync", new[] { paramsType })
                ?? throw new InvalidOperationException("SSMS's Entra provider has no AcquireTokenAsync.");

            // Run on a worker thread and wait for it to complete.
            var task = (Task)await Task.Run(() => acquire.Invoke(provider, new object[] { theirParameters })).ConfigureAwait(false);
            // Awaiting rethrows any sign-in failure or cancellation raised by SSMS's provider.
            await task.ConfigureAwait(false);

            // Result, AccessToken and ExpiresOn are read by name because the result is SSMS's
            // SqlAuthenticationToken type, not ours.
            var result = task.GetType().GetProperty("Result")!.GetValue(task)!;
            var accessToken = result.GetType().GetProperty("AccessToken")!.GetValue(result) as string;
            var expiresOn = (DateTimeOffset)result.GetType().GetProperty("ExpiresOn")!.GetValue(result)!;

            // Constructed in our SqlClient.
            return new SqlAuthenticationToken(accessToken, expiresOn);
        }

        /// <summary>
        /// Finds the Entra MFA provider that SSMS registered in a different Microsoft.Data.SqlClient
        /// copy.
        /// </summary>
        private static object? FindProvider()
        {
            if (_provider != null)
            {
                return _provider;
            }

            var ours = typeof(SqlConnection).Assembly;

            // Our own SqlClient is skipped because its types are the ones SSMS's provider would
            // reject; every other loaded copy is searched in load order.
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a != ours && a.GetName().Name == "Microsoft.Data.SqlClient"))
            {
                try
                {
                    var providerType = assembly.GetType("Microsoft.Data.SqlClient.SqlAuthenticationProvider");
                    var methodType = assembly.GetType("Microsoft.Data.SqlClient.SqlAuthenticationMethod");
                    if (providerType == null || methodType == null)
                    {
                        continue;
                    }

                    var method = Enum.Parse(methodType, nameof(SqlAuthenticationMethod.ActiveDirectoryInteractive));
                    var getProvider = providerType.GetMethod("GetProvider", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                    var provider = getProvider?.Invoke(null, new[] { method });

                    // Keep only a provider registered from outside SqlClient itself.
                    if (provider != null && provider.GetType().Assembly != assembly)
                    {
                        Diagnostics.EvraTorLog.Info("Connection",
                            $"Using SSMS's Entra MFA provider {provider.GetType().FullName} from SqlClient {assembly.GetName().Version}.");
                        // The provider is cached only when found, so a failed lookup is retried on
                        // the next call instead of being remembered as absent.
                        return _provider = provider;
                    }
                }
                catch (Exception ex)
                {
                    // One unreadable SqlClient copy must not stop the search, so the failure is
                    // logged and the next assembly is tried.
                    Diagnostics.EvraTorLog.Warning("Connection", "Could not read the Entra providers registered in " + assembly.FullName, ex);
                }
            }

            return null;
        }
    }
}
