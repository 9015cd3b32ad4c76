using System;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using EvraTor.Diagnostics;
using Microsoft.Data.SqlClient;

namespace EvraTor
{
    /// <summary>
    /// SSMS's ServiceCache, reached by reflection: SSMS's own assemblies are on no registry, so
    /// nothing here is referenced at compile time. Every member returns null when SSMS or the
    /// member is not there.
    /// </summary>
    internal static class ServiceCacheProxy
    {
        private const string ServiceCacheTypeName = "Microsoft.SqlServer.Management.UI.VSIntegration.ServiceCache";

        /// <summary>A type of one of the assemblies loaded in this process, found by its full name.</summary>
        internal static Type FindType(string fullName) =>
            AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => { try { return a.GetType(fullName, false); } catch { return null; } })
                .FirstOrDefault(t => t != null);

        /// <summary>A static property of ServiceCache, such as ScriptFactory or ServiceProvider.</summary>
        internal static object GetServiceCacheMember(string name)
        {
            try
            {
                return FindType(ServiceCacheTypeName)
                    ?.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                    ?.GetValue(null);
            }
            catch (Exception ex)
            {
                EvraTorLog.Warning("ServiceCache", "Reading ServiceCache." + name + " failed", ex);
                return null;
            }
        }

        public static object GetScriptFactory() => GetServiceCacheMember("ScriptFactory");

        /// <summary>The UIConnectionInfo of the active query window; null when it is not connected.</summary>
        public static object GetActiveUIConnectionInfo()
        {
            var active = GetProperty(GetScriptFactory(), "CurrentlyActiveWndConnectionInfo");
            return GetProperty(active, "UIConnectionInfo");
        }

        /// <summary>
        /// A SqlClient connection string for a UIConnectionInfo: its server, database and sign-in.
        /// Windows sign-in is integrated security, a SQL login carries its password, and the
        /// Microsoft Entra kinds sign in interactively through SSMS's provider.
        /// </summary>
        public static string BuildConnectionString(object uiConnectionInfo)
        {
            if (uiConnectionInfo == null)
                return null;
            try
            {
                var builder = new SqlConnectionStringBuilder
                {
                    DataSource = GetProperty(uiConnectionInfo, "ServerName") as string ?? "",
                    ApplicationName = "EvraTor"
                };
                // The connect dialog's own choices travel in AdvancedOptions.
                var advanced = GetProperty(uiConnectionInfo, "AdvancedOptions") as NameValueCollection;
                if (advanced?["DATABASE"] is string database && database.Length > 0)
                    builder.InitialCatalog = database;
                if (bool.TryParse(advanced?["ENCRYPT_CONNECTION"], out bool encrypt))
                    builder.Encrypt = encrypt;
                if (bool.TryParse(advanced?["TRUST_SERVER_CERTIFICATE"], out bool trust))
                    builder.TrustServerCertificate = trust;

                var user = GetProperty(uiConnectionInfo, "UserName") as string;
                switch (Convert.ToInt32(GetProperty(uiConnectionInfo, "AuthenticationType") ?? 0))
                {
                    case 0:
                        builder.IntegratedSecurity = true;
                        break;
                    case 1:
                        builder.UserID = user ?? "";
                        builder.Password = GetProperty(uiConnectionInfo, "Password") as string ?? "";
                        break;
                    default:
                        builder.Authentication = SqlAuthenticationMethod.ActiveDirectoryInteractive;
                        if (!string.IsNullOrEmpty(user))
                            builder.UserID = user;
                        break;
                }
                return builder.ConnectionString;
            }
            catch (Exception ex)
            {
                EvraTorLog.Warning("ServiceCache", "Building a connection string from SSMS's connection failed", ex);
                return null;
            }
        }

        internal static object GetProperty(object target, string name)
        {
            if (target == null)
                return null;
            try
            {
                return target.GetType()
                    .GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    ?.GetValue(target);
            }
            catch
            {
                return null;
            }
        }
    }
}
