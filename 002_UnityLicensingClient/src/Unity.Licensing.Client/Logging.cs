/*
 * Gathers the file locations and settings used by logging. The client and audit logs go in the log
 * directory, and the logging config and rules files go in the user config folder.
 */
using System.IO;

using Microsoft.Extensions.Logging;

using Unity.Licensing.Client.Audit;
using Unity.Licensing.Platform.FileSystem;

namespace Unity.Licensing.Client
{
    static class Logging
    {
        /// <summary>
        /// Each audit line starts with a UTC timestamp to the millisecond, followed by the message
        /// and a newline.
        /// </summary>
        internal const string AuditPattern = @"%utcdate{yyyy-MM-dd HH:mm:ss.fff} %message%newline";

        internal static string LogFilePath =>
            Path.Combine(UnityPaths.LogfileDirectory, "Unity.Licensing.Client.log");

        internal static string Log4NetConfigFilePath =>
            Path.Combine(UnityPaths.UnityUserDirectory, "config", "Unity.Licensing.Client.logging.config");

        internal static string LoggingRulesFilePath =>
            Path.Combine(UnityPaths.UnityUserDirectory, "config", "Unity.Licensing.Client.logging.rules.json");

        /// <summary>
        /// Only settable from outside: the setter is internal while the getter is private.
        /// </summary>
        internal static ILoggerFactory LoggerFactory { private get; set; }

        internal static string AuditFilePath =>
            Path.Combine(UnityPaths.LogfileDirectory, "Unity.Entitlements.Audit.log");

        /// <summary>
        /// The name is taken from the audit service type's namespace, so it follows that type if it
        /// moves.
        /// </summary>
        internal static readonly string AuditRepositoryName = typeof(LoggerAuditService).Namespace;
    }
}
