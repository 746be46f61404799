/*
 * Reads two client settings from the services configuration and turns them into ready-to-use
 * values: the entitlement license refresh interval and the auto shutdown delay. Nothing is cached,
 * so each property read asks the configuration again. An out-of-range refresh interval is not
 * clamped to the nearest bound; it is logged as a warning and replaced by the maximum.
 */
using System;

using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Configuration;

namespace Unity.Licensing.Client
{
    public class LicensingClientConfiguration
    {
        private readonly ILogger<LicensingClientConfiguration> m_Logger;

        /// <summary>
        /// The delay is read as a double, so fractional seconds are kept.
        /// </summary>
        internal const string AutoShutdownDelaySecondsConfigKey = "autoShutdownDelaySeconds";
        internal const string EnableProxyAutoconfigKey = "enableProxyAutoconfig";
        internal const bool EnableProxyAutoconfigDefault = false;

        readonly IServicesConfiguration m_Configuration;

        internal const string UpdateLicenseIntervalMinutesConfig = "licenseUpdateMaxIntervalMinutes";
        /// <summary>
        /// This is both the upper bound and the fallback value: 1440 minutes is one day.
        /// </summary>
        public const int k_MaximumEntitlementLicenseUpdateMinutes = 1440;
        public const int k_MinimumEntitlementLicenseUpdateMinutes = 5;

        public LicensingClientConfiguration(ILogger<LicensingClientConfiguration> logger, IServicesConfiguration servicesConfiguration)
        {
            m_Configuration = servicesConfiguration;
            m_Logger = logger;
        }

        /// <summary>
        /// Returns a TimeSpan despite the name. A missing key gives 1440 minutes. A configured 3 is
        /// below 5, so a warning is logged and 1440 is used, giving 24 hours. A configured 60 is
        /// kept and gives one hour.
        /// </summary>
        public TimeSpan LicenseUpdateIntervalMinutes
        {
            get
            {
                var licenseFileReloadIntervalMinutes = m_Configuration.GetConfigurationOrDefault(UpdateLicenseIntervalMinutesConfig,
                    k_MaximumEntitlementLicenseUpdateMinutes);

                if(licenseFileReloadIntervalMinutes < k_MinimumEntitlementLicenseUpdateMinutes || licenseFileReloadIntervalMinutes > k_MaximumEntitlementLicenseUpdateMinutes)
                {
                    m_Logger.LogWarning("Invalid value for {UpdateLicenseIntervalMinutesConfig} ({UpdateLicenseIntervalInMinutes})." +
                        " Value should be between {MinimumEntitlementLicenseUpdateMinutes} and {MaximumEntitlementLicenseUpdateMinutes}." +
                        " Using default value {DefaultEntitlementLicenseUpdateMinutes}", 
                        UpdateLicenseIntervalMinutesConfig, licenseFileReloadIntervalMinutes, k_MinimumEntitlementLicenseUpdateMinutes, k_MaximumEntitlementLicenseUpdateMinutes, k_MaximumEntitlementLicenseUpdateMinutes);
                    licenseFileReloadIntervalMinutes = k_MaximumEntitlementLicenseUpdateMinutes;
                }

                return TimeSpan.FromMinutes(licenseFileReloadIntervalMinutes);
            }
        }
        public double AutoShutdownMs
        {
            get 
            {
                // A null configuration means no delay, so 0 is returned here instead of throwing
                // on the call below.
                if(m_Configuration == null)
                    return 0;

                var autoShutdownSec = m_Configuration.GetConfigurationOrDefault(AutoShutdownDelaySecondsConfigKey, 0.0);

                // Converts seconds to milliseconds, so 2.5 seconds becomes 2500.
                return autoShutdownSec * 1000.0;
            }
        }
    }
}
