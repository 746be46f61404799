using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Unity.Licensing.Analytics;
using Unity.Licensing.Client.Analytics.AnalyticEvents;
using Unity.Licensing.Client.Audit;
using Unity.Licensing.Client.Extensions;
using Unity.Licensing.EntitlementResolver;

namespace Unity.Licensing.Client.Analytics
{
    /// <summary>
    /// Builds the analytics spans and events of the licensing client and hands them to the analytics library:
    /// a span is an <see cref="Activity"/> of the "Licensing.Client" activity source (the source name given to the analytics builder), recorded when it is disposed;
    /// an event goes through <see cref="AnalyticService.SendEvent"/>.
    /// Spans started while another one runs are its children, so the baggage of a connection or an operation
    /// (productAgent, externalCorrelationId, operation) goes with everything recorded inside it.
    /// </summary>
    public static class LicensingClientAnalytics
    {
        /// <summary>
        /// Name of the activity source of the spans, the source name given to the analytics builder.
        /// </summary>
        private const string k_SourceName = "Licensing.Client";

        private const string k_ClientRunningName = "licensing.client.clientRunning.v1";
        private const string k_ClientStartedName = "licensing.client.clientStarted.v1";
        private const string k_CliCommandName = "licensing.client.cliCommand.v1";
        private const string k_BackgroundTaskName = "licensing.client.backgroundTask.v1";
        private const string k_IpcStartListeningName = "licensing.client.ipcStartListening.v1";
        private const string k_IpcConnectionName = "licensing.client.ipcConnection.v2";
        private const string k_IpcRequestName = "licensing.client.ipcRequest.v1";
        private const string k_EntitlementGroupLoadedName = "licensing.client.entitlementGroupLoaded.v2";
        private const string k_EntitlementGrantName = "licensing.client.entitlementGrant.v2";
        private const string k_BindingErrorName = "licensing.client.bindingError.v1";
        private const string k_ErrorName = "licensing.client.error.v1";
        internal const string HttpRequestName = "licensing.client.httpRequest.v1";

        private static readonly ActivitySource s_ActivitySource = new(k_SourceName);

        /// <summary>
        /// Starts the span covering the whole run of the client.
        /// </summary>
        public static ClientProcessSpan ClientProcessSpanStart()
        {
            return new ClientProcessSpan(StartSpan(k_ClientRunningName));
        }

        /// <summary>
        /// Sends the client start event: the given options (names only, never their values) and the services configuration.
        /// </summary>
        public static void SendClientStartEvent(IEnumerable<string> args, IEnumerable<KeyValuePair<string, string>> configs)
        {
            AnalyticService.SendEvent(k_ClientStartedName, new Dictionary<string, object>
            {
                ["options"] = string.Join(" ", (args ?? Enumerable.Empty<string>()).Where(arg => arg.StartsWith("-")).Select(arg => arg.Split('=')[0])),
                ["configs"] = string.Join(", ", (configs ?? Enumerable.Empty<KeyValuePair<string, string>>()).Select(config => config.Key + "=" + config.Value)),
            });
        }

        /// <summary>
        /// Sends the event of a pipe server starting to listen.
        /// </summary>
        public static void SendIpcStartListeningEvent(string ipcServerType, bool isPrimary)
        {
            AnalyticService.SendEvent(k_IpcStartListeningName, new Dictionary<string, object>
            {
                ["ipcServerType"] = ipcServerType,
                ["isPrimary"] = isPrimary,
            });
        }

        /// <summary>
        /// Sends the event of an entitlement group loaded (or changed) in the resolver.
        /// </summary>
        public static void SendEntitlementGroupLoadedEvent(IEntitlementGroup entitlementGroup, EntitlementGroupChangeReason reason)
        {
            AnalyticService.SendEvent(k_EntitlementGroupLoadedName, new Dictionary<string, object>
            {
                ["entitlementGroupId"] = entitlementGroup.Identifier,
                ["productName"] = entitlementGroup.ProductName,
                ["licenseType"] = entitlementGroup.LicenseType?.ToString("G"),
                ["status"] = entitlementGroup.GetStatus(),
                ["validFrom"] = entitlementGroup.ValidFrom?.ToString("o"),
                ["validTo"] = entitlementGroup.ValidTo?.ToString("o"),
                ["updateDate"] = entitlementGroup.UpdateDate?.ToString("o"),
                ["entitlementCount"] = entitlementGroup.Entitlements?.Count() ?? 0,
                ["reason"] = reason.ToString("G"),
            });
        }

        /// <summary>
        /// Starts the span of a command-line command.
        /// </summary>
        public static ClientCliCommandSpan ClientCliCommandSpan(string command)
        {
            var activity = StartSpan(k_CliCommandName);
            activity?.SetTag("command", command);
            activity?.SetBaggage("operation", command);

            return new ClientCliCommandSpan(activity);
        }

        /// <summary>
        /// Starts the span of a background operation; it is a success unless told otherwise.
        /// </summary>
        public static BackgroundProcessSpan BackgroundProcessSpan(string processName, string operation)
        {
            var activity = StartSpan(k_BackgroundTaskName);
            activity?.SetTag("processName", processName);
            activity?.SetTag("operation", operation);
            activity?.SetTag("isSuccess", true);
            activity?.SetBaggage("operation", operation);

            return new BackgroundProcessSpan(activity);
        }

        /// <summary>
        /// Starts the span of a client connection to a pipe server.
        /// </summary>
        public static IpcConnectionSpan IpcConnectionSpan(int connectionCount, string sessionId, string ipcServerType)
        {
            var activity = StartSpan(k_IpcConnectionName);
            activity?.SetTag("connectionCount", connectionCount);
            activity?.SetTag("sessionId", sessionId);
            activity?.SetTag("ipcServerType", ipcServerType);

            return new IpcConnectionSpan(activity);
        }

        /// <summary>
        /// Starts the span of one request received on the pipe.
        /// </summary>
        public static IpcRequestSpan IpcRequestSpan()
        {
            return new IpcRequestSpan(StartSpan(k_IpcRequestName));
        }

        /// <summary>
        /// Sends one event for each entitlement granted that was not yet reported for the pipe context of the cache.
        /// </summary>
        public static void SendNewEntitlementGrants(EntitlementGrantCache entitlementGrantCache, IEnumerable<AuditItem> auditItems)
        {
            foreach (var auditItem in auditItems.Where(item => item.Result))
            {
                if (!entitlementGrantCache.TryAdd(auditItem.EntitlementGroupIdentifier, auditItem.EntitlementIdentifier))
                {
                    continue;
                }

                AnalyticService.SendEvent(k_EntitlementGrantName, new Dictionary<string, object>
                {
                    ["entitlementId"] = auditItem.EntitlementIdentifier,
                    ["entitlementGroupId"] = auditItem.EntitlementGroupIdentifier,
                    ["isLicensedPackage"] = auditItem.IsLicensedPackage,
                });
            }
        }

        /// <summary>
        /// Sends the machine binding errors of an entitlement group (the mismatched keys, never their values).
        /// </summary>
        public static void SendBindingErrors(ContextValidation contextValidation)
        {
            AnalyticService.SendEvent(k_BindingErrorName, new Dictionary<string, object>
            {
                ["licenseType"] = contextValidation.LicenseType?.ToString("G"),
                ["isServerLicense"] = contextValidation.IsServerLicense,
                ["noKeyInLicenseContext"] = contextValidation.NoKeyInLicenseContext,
                ["noLicenseContextKeySupported"] = contextValidation.NoLicenseContextKeySupported,
                ["isLegacyMachineBindingFailedValidation"] = contextValidation.IsLegacyMachineBindingFailedValidation,
                ["isNonLegacyMachineBindingRelatedFailedValidation"] = contextValidation.IsNonLegacyMachineBindingRelatedFailedValidation,
                ["mismatchedKeys"] = string.Join(",", contextValidation.BindingMismatches.Select(mismatch => mismatch.Key)),
            });
        }

        /// <summary>
        /// Sends the error of a configuration file that could not be loaded.
        /// </summary>
        public static void SendConfigurationError(string configFile, string exceptionMessage)
        {
            SendError("configuration", exceptionMessage, new Dictionary<string, object> { ["configFile"] = configFile });
        }

        /// <summary>
        /// Sends an error that stopped the client.
        /// </summary>
        public static void SendTopApplicationError(string message)
        {
            SendError("application", message, null);
        }

        /// <summary>
        /// Sends an error of a pipe server, with its optional additional data.
        /// </summary>
        public static void SendIpcError(string message, IDictionary<string, object> additionalData)
        {
            SendError("ipc", message, additionalData);
        }

        /// <summary>
        /// Starts a span of this client; null when no analytics listens.
        /// </summary>
        internal static Activity StartSpan(string name)
        {
            return s_ActivitySource.StartActivity(name);
        }

        private static void SendError(string errorType, string message, IDictionary<string, object> additionalData)
        {
            var data = new Dictionary<string, object>(additionalData ?? new Dictionary<string, object>())
            {
                ["errorType"] = errorType,
                ["message"] = message,
            };
            AnalyticService.SendEvent(k_ErrorName, data);
        }
    }
}
