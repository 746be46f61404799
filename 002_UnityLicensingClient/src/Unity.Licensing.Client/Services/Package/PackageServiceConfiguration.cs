/*
 * Builds the URLs from which the package access control list is fetched, and reads its refresh
 * interval and retry count from service configuration. A URL can come from three places: a
 * user-configured base URL, the licensing service's base URL, or a global URL that itself falls
 * back to a built-in default. GetPackageAccessControlListFetchingUrls puts them in order: the user
 * or global URL first, then the server URL. Interval and retry values outside their allowed ranges
 * are logged as warnings and replaced by their defaults.
 */
using System;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using Unity.Licensing.Client.Configuration;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.Platform;
using Unity.Licensing.EntitlementResolver.Package;

namespace Unity.Licensing.Client.Services.Package
{
    /// <summary>
    /// Represents the configuration of the <see cref="PackageService"/>.
    /// </summary>
    public class PackageServiceConfiguration
    {
        readonly ILogger<PackageServiceConfiguration> m_Logger;

        /// <summary>
        /// Configuration key whose value is the base for the global fallback URL; the fixed
        /// endpoint path is joined onto it.
        /// </summary>
        internal const string GlobalPackageAccessControlListUrlKey = "license";
        internal const string BaseUrlConfig = "packageAccessControlListBaseUrl";
        internal const string UpdateRetryCountConfig = "packageAccessControlListUpdateRetryCount";
        internal const int DefaultUpdateRetryCount = 5;
        internal const int MinUpdateRetryCount = 0;
        internal const int MaxUpdateRetryCount = 10;

        internal const string UpdateIntervalHoursConfig = "packageAccessControlListUpdateIntervalHours";
        internal const double DefaultUpdateIntervalHours = 24;
        internal const double MinUpdateIntervalHours = 1;
        internal const double MaxUpdateIntervalHours = 168;

        readonly IServicesConfiguration m_Configuration;
        readonly IRunningOptions m_RunningOptions;
        readonly LicensingServiceConfiguration m_LicensingServiceConfig;
        const string k_DefaultPackageAclBaseUrl = "https://acl-service.example";
        const string k_DefaultPackageAclEndpointUrl = "licenses/v1/packages/acl";

        public PackageServiceConfiguration(ILogger<PackageServiceConfiguration> logger, IServicesConfiguration configuration, LicensingServiceConfiguration licensingServiceConfig, IRunningOptions runningOptions)
        {
            m_Logger = logger;
            m_Configuration = configuration;
            m_LicensingServiceConfig = licensingServiceConfig;
            m_RunningOptions = runningOptions;
        }

        /// <summary>
        /// Attempts to get the user's configured package access control list url, if any.
        /// </summary>
        public bool TryGetPackageAccessControlListUrl(out Uri uri)
        {
            // Set first so callers get null on every false return.
            uri = null;

            // get the user configured base url
            if (!m_Configuration.TryGetConfiguration<string>(BaseUrlConfig, out var baseUrl) || !CommonUtils.TryGetValidServiceUrl(baseUrl, out var validBaseUrl))
                return false;

            // The trailing slash is trimmed so exactly one slash comes before the file name: a
            // base ending in "acl" or "acl/" both give ".../acl/<environment name>.xml". If the
            // joined string is not a valid absolute URI, the method returns false.
            if (!Uri.TryCreate(validBaseUrl.AbsoluteUri.TrimEnd('/') + "/" + m_RunningOptions.CurrentEnvironmentInfo.Name + ".xml", UriKind.Absolute, out validBaseUrl))
                return false;

            uri = validBaseUrl;
            return true;
        }

        /// <summary>
        /// Gets the server-defined client package acl url
        /// </summary>
        public bool TryGetServerPackageAccessControlListUrl(out Uri uri)
        {
            uri = null;

            // A missing licensing base URL returns false. Otherwise "/v1/packages/acl/<environment
            // name>.xml" is appended, with the same trailing-slash trimming as the user URL.
            if (m_LicensingServiceConfig.LicensingServiceBaseUrl == null || !Uri.TryCreate(m_LicensingServiceConfig.LicensingServiceBaseUrl.AbsoluteUri.TrimEnd('/') + "/v1/packages/acl/" + m_RunningOptions.CurrentEnvironmentInfo.Name + ".xml", UriKind.Absolute, out var validUrl))
                return false;

            uri = validUrl;
            return true;
        }

        /// <summary>
        /// Attempts to get the global fallback package access control list url.
        /// </summary>
        public bool TryGetGlobalPackageAccessControlListUrl(out Uri uri)
        {
            var globalUrl = m_Configuration.GetConfigurationOrDefault(GlobalPackageAccessControlListUrlKey, k_DefaultPackageAclBaseUrl);

            // An invalid configured value is replaced by the built-in default base rather than
            // causing a failure.
            if (!CommonUtils.TryGetValidServiceUrl(globalUrl, out uri))
                uri = new Uri(k_DefaultPackageAclBaseUrl);

            // The relative endpoint has no leading slash, so standard URI resolution replaces the
            // base's last path segment. A base path "/a/b" gives "/a/licenses/v1/packages/acl",
            // while "/a/b/" gives "/a/b/licenses/v1/packages/acl". This method always returns
            // true.
            uri = new Uri(uri, k_DefaultPackageAclEndpointUrl);
            return true;
        }

        public TimeSpan PackageAccessControlListUpdateInterval
        {
            get
            {
                var configuredHours = m_Configuration.GetConfigurationOrDefault(UpdateIntervalHoursConfig, DefaultUpdateIntervalHours);
                // Both bounds are inclusive. For example, 0.5 hours is below 1, so a warning is
                // logged and 24 hours is used. A value of 168 hours (one week) is accepted.
                if (configuredHours < MinUpdateIntervalHours || configuredHours > MaxUpdateIntervalHours)
                {
                    m_Logger.LogWarning("Invalid value for {UpdateIntervalHoursConfig} ({Hours}). Value should be between {MinUpdateIntervalHours:###} and {MaxUpdateIntervalHours:###}. Using default value {DefaultUpdateIntervalHours:###}", UpdateIntervalHoursConfig, configuredHours, MinUpdateIntervalHours, MaxUpdateIntervalHours, DefaultUpdateIntervalHours);
                    configuredHours = DefaultUpdateIntervalHours;
                }

                return TimeSpan.FromHours(configuredHours);
            }
        }

        public int PackageAccessControlListUpdateRetryCount
        {
            get
            {
                var retryCount = m_Configuration.GetConfigurationOrDefault(UpdateRetryCountConfig, DefaultUpdateRetryCount);
                // The allowed range is 0 to 10, inclusive. For example, 11 is logged and replaced
                // by 5, while 0 is kept.
                if (retryCount < MinUpdateRetryCount || retryCount > MaxUpdateRetryCount)
                {
                    m_Logger.LogWarning("Invalid value for {UpdateRetryCountConfig} ({RetryCount}). Value should be between {MinUpdateRetryCount} and {MaxUpdateRetryCount}. Using default value {DefaultUpdateRetryCount}", UpdateRetryCountConfig, retryCount, MinUpdateRetryCount, MaxUpdateRetryCount, DefaultUpdateRetryCount);
                    retryCount = DefaultUpdateRetryCount;
                }

                return retryCount;
            }
        }
        
        /// <summary>
        /// Gets an ordered queue of all configured PACL urls to try fetching
        /// </summary>
        public Queue<Uri> GetPackageAccessControlListFetchingUrls()
        {
            var queue = new Queue<Uri>();
            
            // The global URL is used only when the user URL is missing or invalid. Because the
            // global lookup always returns true, the queue always starts with one entry. The
            // server URL is added as a second entry whenever the licensing base URL is set.
            if (TryGetPackageAccessControlListUrl(out var configuredUrl))
                queue.Enqueue(configuredUrl);
            else if (TryGetGlobalPackageAccessControlListUrl(out var globalUrl))
                queue.Enqueue(globalUrl);

            if (TryGetServerPackageAccessControlListUrl(out var serverUrl))
                queue.Enqueue(serverUrl);
            
            return queue;
        }
    }
}
