using Microsoft.Extensions.Logging;
using System;
using System.Runtime.InteropServices;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.EntitlementContext.LegacyLicense;
using Unity.Licensing.EntitlementContext.SystemInfo;
using Unity.Licensing.Platform;

namespace Unity.Licensing.Client.Services
{
    /// <summary>
    /// License framework context provider factory.
    /// </summary>
    public static class ContextProviderFactory
    {
        /// <summary>
        /// Create context provider based on configuration. Creates the system information provider, and the legacy machine binding and user identity providers as configured.
        /// </summary>
        /// <param name="loggerFactory">Logger factory used to create new services.</param>
        /// <param name="clientContextConfiguration">Configuration to determine created providers.</param>
        /// <returns>Context provider based on configuration.</returns>
        public static IContextProvider CreateInstance(ILoggerFactory loggerFactory, ClientContextConfiguration clientContextConfiguration)
        {
            // Both arguments are required; a null one throws before any provider is created.
            if (loggerFactory is null)
            {
                throw new ArgumentNullException(nameof(loggerFactory));
            }

            if (clientContextConfiguration is null)
            {
                throw new ArgumentNullException(nameof(clientContextConfiguration));
            }

            var logger = loggerFactory.CreateLogger("ContextProviderFactory");

            var contextProvider = new CompositeContextProvider();
            // System information is always added, whatever the configuration says.
            contextProvider.ChildProviders.Add(new SystemInformationContextProvider(PlatformHelper.RuntimeInfo));
            if (clientContextConfiguration.UseLegacyMachineBindings)
            {
                // Added before the user identity providers when enabled, which is the default.
                contextProvider.ChildProviders.Add(CreateLegacyMachineBindingsContextProvider());
            }
            if (clientContextConfiguration.UseUserIdentity)
            {
                contextProvider.ChildProviders.Add(new EnvironmentContextProvider(loggerFactory.CreateLogger<EnvironmentContextProvider>()));

                // Active Directory is only considered when user identity is enabled, so enabling
                // it alone adds nothing.
                if (clientContextConfiguration.UseActiveDirectory)
                {
                    // On platforms other than Windows the setting is ignored with a warning
                    // instead of failing.
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    {
                        // Wrapped with caching, so lookups made through this provider can reuse
                        // earlier results.
                        contextProvider.ChildProviders.Add(new ActiveDirectoryUserIdentityContextProvider(loggerFactory.CreateLogger<ActiveDirectoryUserIdentityContextProvider>()).WithCaching());
                    }
                    else
                    {
                        logger.LogWarning("Ignoring Active Directory context provider, not supported on the current platform");
                    }
                }
            }
            return contextProvider;
        }

        private static IContextProvider CreateLegacyMachineBindingsContextProvider()
        {
            // On an OS other than Windows, Linux or macOS this stays null and is passed to the
            // provider as null.
            ILegacyMachineBindings machineBindings = null;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                machineBindings = new WindowsLegacyMachineBindings();
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                machineBindings = new LinuxLegacyMachineBindings();
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                machineBindings = new OSXLegacyMachineBindings();
            }

            return new LegacyMachineBindingsContextProvider(machineBindings);
        }
    }
}
