using Unity.Licensing.Client.Configuration;

namespace Unity.Licensing.Client.Services
{
    /// <summary>
    /// Defines the structure of configuration used to drive the client context creation.
    /// </summary>
    public class ClientContextConfiguration
    {
        /// <summary>
        /// Configuration key names; renaming them changes which stored settings are read.
        /// </summary>
        internal const string UseLegacyMachineBindingsConfigKey = "useLegacyMachineBindings";
        internal const string UseUserIdentityConfigKey = "useUserIdentity";
        internal const string UseActiveDirectoryConfigKey = "useActiveDirectory";
        internal const string ClientContextUserIdentifierConfigKey = "clientContextUserIdentifier";
        internal const string ClientContextMachineIdentifierConfigKey = "clientContextMachineIdentifier";

        private readonly IServicesConfiguration m_ServicesConfiguration;

        /// <summary>
        /// Holds the cached or assigned MachineIdentifierKey; null means the configuration has not
        /// been read yet.
        /// </summary>
        internal string DefaultMachineIdentifierKey = null;

        /// <summary>
        /// Defines well-known configuration used for the machine binding.
        /// </summary>
        /// <param name="configuration">The configuration to pull specific configuration from.</param>
        public ClientContextConfiguration(IServicesConfiguration configuration)
        {
            m_ServicesConfiguration = configuration;
        }

        /// <summary>
        /// Defines whether to use the bindings as described by the legacy license.
        /// </summary>
        public bool UseLegacyMachineBindings
            => m_ServicesConfiguration.GetConfigurationOrDefault<bool>(
                UseLegacyMachineBindingsConfigKey, true);

        /// <summary>
        /// Defines whether to send user identity.
        /// </summary>
        public bool UseUserIdentity
            => m_ServicesConfiguration.GetConfigurationOrDefault<bool>(
                UseUserIdentityConfigKey,
                true);

        /// <summary>
        /// Defines whether Active Directory user identity should be used
        /// </summary>
        public bool UseActiveDirectory =>
            m_ServicesConfiguration.GetConfigurationOrDefault<bool>(
                UseActiveDirectoryConfigKey,
                false);

        /// <summary>
        /// Selects the configuration key to be used to generate a user identity within the context model.
        /// Default value is "EnvironmentUser" when UseActiveDirectory is disabled and "ActiveDirectoryUser" when UseActiveDirectory is enabled.
        /// </summary>
        private string DefaultUserIdentifierKey
        {
            get
            {
                // Reads the same key and default as UseActiveDirectory, so the two always agree.
                if (m_ServicesConfiguration.GetConfigurationOrDefault<bool>(UseActiveDirectoryConfigKey, false))
                {
                    return "ActiveDirectoryUser";
                }

                return "EnvironmentUser";
            }
        }

        /// <summary>
        /// Defines the context key used to identify the user.
        /// </summary>
        public string UserIdentifierKey =>
            m_ServicesConfiguration.GetConfigurationOrDefault<string>(
                ClientContextUserIdentifierConfigKey, DefaultUserIdentifierKey);

        /// <summary>
        /// Defines the context key which is used to to select machine identity source.
        /// </summary>
        public string MachineIdentifierKey
        {
            // Read once and cached; later configuration changes are not seen. A null result is not
            // kept, so the configuration is read again on the next access.
            get =>
                this.DefaultMachineIdentifierKey ??
                (DefaultMachineIdentifierKey =
                    m_ServicesConfiguration.GetConfigurationOrDefault<string>(
                        ClientContextMachineIdentifierConfigKey,
                        "Legacy.MachineBinding5"
                    )
                );
            // Assigning here overrides both the cache and the configured value.
            internal set => DefaultMachineIdentifierKey = value;
        }
    }
}
