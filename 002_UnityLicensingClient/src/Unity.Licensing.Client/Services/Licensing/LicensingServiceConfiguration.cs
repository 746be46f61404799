/*
 * Reads licensing settings from the injected services configuration and turns them into typed
 * values: the licensing service base URL, the toolset name, the offline-validity notification
 * intervals and a request timeout. Each property reads the configuration again on every access
 * instead of caching. Missing or unparsable values fall back to null, an empty list or a default.
 * The service counts as enabled only when a valid base URL is present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Configuration;
using Unity.Licensing.Platform;

namespace Unity.Licensing.Client.Services.Licensing
{
    /// <summary>
    ///     Configuration class for fetching the current licensing service base url
    /// </summary>
    public class LicensingServiceConfiguration
    {
        /// <summary>
        /// This timeout in seconds is used when none is configured; configured values are clamped
        /// to the 10 to 300 second range defined below.
        /// </summary>
        const int k_DefaultLicensingServerTimeoutSeconds = 60;
        const int k_MinimumLicensingServerTimeoutSeconds = 10;
        const int k_MaximumLicensingServerTimeoutSeconds = 300;
        internal const string LicensingServiceBaseUrlConfigKey = "licensingServiceBaseUrl";
        internal const string LicensingServiceTimeoutSecondsConfigKey = "licensingServiceTimeoutSec";
        internal const string ToolsetConfigKey = "toolset";
        internal const string InvalidErrorMessage = "Invalid servicesConfiguration for licensing. Make sure the licensingServiceBaseUrl servicesConfiguration is a valid URL";
        internal const string OfflineValidityEndingNotificationIntervalDaysKey = "offlineValidityEndingNotificationIntervalDays";
        readonly ILogger<LicensingServiceConfiguration> m_Logger;
        readonly IServicesConfiguration m_ServicesConfiguration;

        /// <summary>
        ///     Constructor using the services configuration to load and resolve LicensingServiceBaseUrl
        /// </summary>
        public LicensingServiceConfiguration(ILogger<LicensingServiceConfiguration> logger, IServicesConfiguration servicesConfiguration)
        {
            m_ServicesConfiguration = servicesConfiguration;
            m_Logger = logger;
            ClientContextConfiguration = new ClientContextConfiguration(servicesConfiguration);
        }

        /// <summary>
        ///     Current licensing service base url. Null if not defined or not valid.
        /// </summary>
        public Uri LicensingServiceBaseUrl
        {
            get
            {
                if (m_ServicesConfiguration == null)
                    return null;
                // Both steps must pass: the key must hold a string, and that string must pass the
                // URL check; otherwise the property is null.
                if (m_ServicesConfiguration.TryGetConfiguration<string>(LicensingServiceBaseUrlConfigKey, out var rawConfigValue) && CommonUtils.TryGetValidServiceUrl(rawConfigValue, out var licensingServiceBaseUrl))
                    return licensingServiceBaseUrl;

                return null;
            }
        }

        /// <summary>
        ///     Toolset name. For example Hub or Editor.
        /// </summary>
        public string Toolset {
            get {
                if (m_ServicesConfiguration == null)
                    return null;
                return m_ServicesConfiguration.TryGetConfiguration<string>(ToolsetConfigKey, out var toolsetName) ? toolsetName : null;
            }
        }

        /// <summary>
        ///     Intervals, in days, at which the ending of the offline validity is notified, in descending order.
        /// </summary>
        public IList<double> OfflineValidityEndingNotificationIntervalDays {
            get {
                try {
                    // Parses a comma-separated list with the current culture and sorts it largest
                    // first, so "1,30,7" becomes [30, 7, 1]. An empty value gives an empty list,
                    // and an absent key gives null. An unparsable entry such as "7,x" is logged
                    // and gives null.
                    if (m_ServicesConfiguration.TryGetConfiguration<string>(OfflineValidityEndingNotificationIntervalDaysKey, out var intervals))
                        return string.IsNullOrEmpty(intervals)
                            ? new List<double>()
                            : intervals.Split(',')
                                .Select(Convert.ToDouble)
                                .OrderByDescending(x => x).ToList();
                }
                catch (Exception e) {
                    m_Logger.LogError(e, "Could not parse {ConfigKey}, exceptionMessage: {ExceptionMessage}", OfflineValidityEndingNotificationIntervalDaysKey, e.Message);
                }

                return null;
            }
        }

        /// <summary>
        ///     The maximum timeout to wait for the licensing server response
        /// </summary>
        public TimeSpan LicensingServiceTimeout {
            get {
                if (m_ServicesConfiguration == null || !m_ServicesConfiguration.TryGetConfiguration(LicensingServiceTimeoutSecondsConfigKey, out int? timeoutSeconds))
                    timeoutSeconds = k_DefaultLicensingServerTimeoutSeconds;

                // Worked cases: 5 becomes 10 and 500 becomes 300, each with a warning. A
                // configured null fails both comparisons, skips capping and falls to the 60 second
                // default below.
                if (timeoutSeconds < k_MinimumLicensingServerTimeoutSeconds || timeoutSeconds > k_MaximumLicensingServerTimeoutSeconds) {
                    m_Logger.LogWarning("Capping {LicensingServiceTimeoutSecondsConfigKey}'s value of {TimeoutSeconds} to be between {MinimumLicensingServerTimeoutSeconds} and {MaximumLicensingServerTimeoutSeconds}", LicensingServiceTimeoutSecondsConfigKey, timeoutSeconds, k_MinimumLicensingServerTimeoutSeconds, k_MaximumLicensingServerTimeoutSeconds);
                    timeoutSeconds = Math.Min(k_MaximumLicensingServerTimeoutSeconds, Math.Max((int)timeoutSeconds, k_MinimumLicensingServerTimeoutSeconds));
                }

                return TimeSpan.FromSeconds(timeoutSeconds ?? k_DefaultLicensingServerTimeoutSeconds);
            }
        }

        /// <summary>
        /// Built once in the constructor from the same services configuration.
        /// </summary>
        public ClientContextConfiguration ClientContextConfiguration { get; }

        /// <summary>
        /// Computed from the base URL property on each read, so an invalid URL disables the service
        /// just as a missing one does.
        /// </summary>
        public bool IsLicenseServiceEnabled => LicensingServiceBaseUrl != null;
    }
}
