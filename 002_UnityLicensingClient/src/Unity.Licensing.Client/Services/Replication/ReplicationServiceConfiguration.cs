using System;
using System.IO;
using Unity.Licensing.Platform;
using Unity.Licensing.Platform.FileSystem;

// ReSharper disable ConvertToAutoPropertyWhenPossible

namespace Unity.Licensing.Client.Services.Replication
{
    /// <summary>
    /// The configuration for <see cref="ReplicationService"/>.
    /// </summary>
    public class ReplicationServiceConfiguration
    {
        /// <summary>
        /// String to use to fetch the licensing service URL from <see cref="IServicesConfiguration"/>
        /// </summary>
        public const string LicensingServiceBaseUrlConfigKey = "licensingServiceBaseUrl";

        /// <summary>
        /// Licenses download path.
        /// </summary>
        private readonly string m_DefaultTargetPath;

        private readonly Configuration.IServicesConfiguration m_ServicesConfiguration;

        /// <summary>
        /// <see cref="ReplicationServiceConfiguration"/>
        /// </summary>
        /// <param name="servicesConfiguration"><see cref="IServicesConfiguration"/></param>
        public ReplicationServiceConfiguration(Configuration.IServicesConfiguration servicesConfiguration)
        {
            // Default used only when "targetPath" is not configured.
            m_DefaultTargetPath = Path.Combine(UnityPaths.UnityUserDirectory, "licenses");
            ClientContextConfiguration = new ClientContextConfiguration(servicesConfiguration);
            m_ServicesConfiguration = servicesConfiguration;
        }

        /// <summary>
        /// Read from configuration on every access, not cached. A missing key yields an empty
        /// string.
        /// </summary>
        private string? LicensingServiceBaseUrlConfig =>
            m_ServicesConfiguration.GetConfigurationOrDefault(LicensingServiceBaseUrlConfigKey, string.Empty);

        /// <summary>
        /// Gets the licensing service base URL.
        /// </summary>
        public Uri? LicensingServiceBaseUrl
        {
            get
            {
                // A missing or malformed URL gives null instead of throwing; IsValid reports which
                // of the two happened.
                if (CommonUtils.TryGetValidServiceUrl(LicensingServiceBaseUrlConfig, out var url))
                {
                    return url;
                }

                return null;
            }
        }

        /// <summary>
        /// Gets the path to the directory where we need to extract licenses from the response
        /// </summary>
        public string TargetPath => m_ServicesConfiguration
            .GetConfigurationOrDefault("targetPath", m_DefaultTargetPath)!;

        /// <summary>
        /// Gets the client context configuration.
        /// </summary>
        public ClientContextConfiguration ClientContextConfiguration { get; }

        /// <summary>
        /// Check if the configuration are valid and returns an error message if any.
        /// </summary>
        public bool IsValid(out string errorMessage)
        {
            errorMessage = null;

            // Read once so both checks and the error message use the same value.
            var licensingServiceBaseUrlConfig = LicensingServiceBaseUrlConfig;

            // Checked before the URL is parsed so the message can tell an absent URL apart from a
            // malformed one.
            if (string.IsNullOrEmpty(licensingServiceBaseUrlConfig))
            {
                errorMessage =
                    "Failed to acquire Licensing Service URL from configuration " +
                    $"under configuration key: {LicensingServiceBaseUrlConfigKey}";

                return false;
            }

            if (!CommonUtils.TryGetValidServiceUrl(licensingServiceBaseUrlConfig, out _))
            {
                errorMessage = "Invalid value for Licensing Service URL from configuration " +
                               $"under configuration key {LicensingServiceBaseUrlConfigKey}: " +
                               $"{licensingServiceBaseUrlConfig}";

                return false;
            }

            return true;
        }
    }
}
