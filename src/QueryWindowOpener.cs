using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using EvraTor.Diagnostics;

namespace EvraTor
{
    /// <summary>
    /// Opens a new SSMS query window with the given script.
    ///
    /// When connection information is supplied, the window is created through SSMS's script
    /// factory (CreateNewBlankScript), so it is bound to that connection, and the script is
    /// inserted into the newly activated document. Otherwise, or if that fails, the script is
    /// written to a temp file which is then opened.
    /// </summary>
    internal static class QueryWindowOpener
    {
        public static bool Open(string text, object uiConnectionInfo, string fileNamePrefix)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            var dte = Package.GetGlobalService(typeof(SDTE)) as DTE;
            // Without DTE, nothing is opened and nothing is copied to the clipboard.
            if (dte == null)
                return false;

            if (uiConnectionInfo != null)
                if (TryOpenConnected(dte, text, uiConnectionInfo))
                    return true;

            OpenAsTempFile(dte, text, fileNamePrefix);
            // False means no connected window was opened, even when the temp file opened or the
            // script reached the clipboard.
            return false;
        }

        private static bool TryOpenConnected(DTE dte, string text, object uiConnectionInfo)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            try
            {
                var factory = ServiceCacheProxy.GetScriptFactory();
                var method = factory == null ? null : FindCreateNewBlankScript(factory.GetType(), uiConnectionInfo.GetType());
                if (method == null)
                {
                    EvraTorLog.Warning("QueryWindow",
                        "ScriptFactory.CreateNewBlankScript was not found; opening an unconnected window instead.",
                        null);
                    return false;
                }

                // Capture the active document first; a new window counts as opened only if the
                // active document changes. ActiveDocument can throw when nothing is open, so
                // failure leaves null.
                Document before = null;
                try { before = dte.ActiveDocument; } catch { }

                // The enum type comes from the method found by reflection. Enum.Parse throws if it
                // has no "Sql" member, and the catch below then falls back.
                var sqlQueryType = method.GetParameters()[0].ParameterType;
                var sql = Enum.Parse(sqlQueryType, "Sql");
                method.Invoke(factory, new[] { sql, uiConnectionInfo, null });

                Document created = null;
                try { created = dte.ActiveDocument; } catch { }

                // If the active document did not change, the factory opened no window we can write
                // into.
                if (created == null || ReferenceEquals(created, before) ||
                    !(created.Object("TextDocument") is TextDocument textDoc))
                {
                    EvraTorLog.Warning("QueryWindow",
                        "CreateNewBlankScript did not leave a new query window active.", null);
                    return false;
                }

                textDoc.StartPoint.CreateEditPoint().Insert(text ?? "");
                // False moves the caret to the start without extending the selection.
                textDoc.Selection.StartOfDocument(false);
                return true;
            }
            catch (Exception ex)
            {
                EvraTorLog.Warning("QueryWindow", "Opening a connected query window failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Looks through the factory's methods and those of its interfaces for a
        /// CreateNewBlankScript taking an enum, a parameter that accepts the given connection
        /// information type, and a third argument.
        /// </summary>
        private static MethodInfo FindCreateNewBlankScript(Type factoryType, Type connectionInfoType)
        {
            return factoryType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .Concat(factoryType.GetInterfaces().SelectMany(i => i.GetMethods()))
                .FirstOrDefault(m =>
                {
                    // EndsWith also matches explicit interface implementations, whose names carry
                    // the interface name as a prefix.
                    if (!m.Name.EndsWith("CreateNewBlankScript", StringComparison.Ordinal))
                        return false;

                    var parameters = m.GetParameters();
                    return parameters.Length == 3 &&
                           parameters[0].ParameterType.IsEnum &&
                           parameters[1].ParameterType.IsAssignableFrom(connectionInfoType);
                });
        }

        /// <summary>
        /// The fallback when no connected window could be opened: the script is written to a
        /// timestamped file in the temp folder and opened in the code view; if that fails, it
        /// is copied to the clipboard.
        /// </summary>
        private static void OpenAsTempFile(DTE dte, string text, string fileNamePrefix)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            try
            {
                var directory = Path.Combine(Path.GetTempPath(), "EvraTor", "Scripts");
                Directory.CreateDirectory(directory);

                // The timestamp goes down to milliseconds, so only two calls in the same
                // millisecond with the same prefix share a name; the second write overwrites the
                // first.
                var fileName = $"{fileNamePrefix}_{DateTime.Now:yyyyMMdd_HHmmss_fff}.sql";
                var path = Path.Combine(directory, fileName);
                // UTF-8 without a byte order mark; a null script gives an empty file.
                File.WriteAllText(path, text ?? "", new UTF8Encoding(false));

                dte.ItemOperations.OpenFile(path, EnvDTE.Constants.vsViewKindCode);
            }
            catch (Exception ex)
            {
                EvraTorLog.Warning("QueryWindow",
                    "Opening a query window from a temp file failed; the script was copied to the clipboard",
                    ex);

                // A clipboard failure is ignored; nothing further is tried.
                try { Clipboard.SetText(text ?? ""); } catch { }
            }
        }
    }
}
