using System;
using System.Collections.Generic;
using System.IO;


namespace Unity.Licensing.Platform.FileSystem
{
    /// <summary>
    /// The folders and files of the Unity licensing client. Every folder derives from
    /// <see cref="Environment.GetFolderPath(Environment.SpecialFolder)"/>, which follows HOME and XDG on Linux.
    /// </summary>
    public static class UnityPaths
    {
        private const string k_UlfLicenseFileName = "Unity_lic.ulf";
        private const string k_ConfigFolderName = "config";
        private const string k_ServicesConfigurationFileName = "services-config.json";
        private const string k_LogConfigurationFileName = "Unity.Licensing.Client.logging.rules.json";
        private const string k_GlobalMutexPrefix = @"Global\";

        /// <summary>
        /// The current user's folder: %LOCALAPPDATA%\Unity (Windows), ~/Library/Unity (macOS),
        /// ~/.config/unity3d/Unity (Linux). It holds the user's licenses folder and configuration.
        /// </summary>
        public static string UnityUserDirectory
        {
            get
            {
                if (OperatingSystem.IsWindows())
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Unity");

                if (OperatingSystem.IsMacOS())
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify), "Library", "Unity");

                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "unity3d", "Unity");
            }
        }

        /// <summary>
        /// The folder shared by the Unity programs: %PROGRAMDATA%\Unity (Windows),
        /// /Library/Application Support/Unity (macOS), ~/.local/share/unity3d/Unity (Linux).
        /// It holds the ULF license, the common licenses folder and configuration.
        /// </summary>
        public static string UnityCommonDirectory
        {
            get
            {
                if (OperatingSystem.IsWindows())
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Unity");

                if (OperatingSystem.IsMacOS())
                    return Path.Combine("/Library", "Application Support", "Unity");

                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "unity3d", "Unity");
            }
        }

        public static string UlfLicensePath => Path.Combine(UnityCommonDirectory, k_UlfLicenseFileName);

        public static string LogfileDirectory =>
            OperatingSystem.IsMacOS()
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify), "Library", "Logs", "Unity")
                : UnityUserDirectory;

        public static string ServicesConfigurationFile => Path.Combine(UnityCommonDirectory, k_ConfigFolderName, k_ServicesConfigurationFileName);

        public static string UserServicesConfigurationFile => Path.Combine(UnityUserDirectory, k_ConfigFolderName, k_ServicesConfigurationFileName);

        public static string LogConfigurationFile => Path.Combine(UnityCommonDirectory, k_ConfigFolderName, k_LogConfigurationFileName);

        public static string UserLogConfigurationFile => Path.Combine(UnityUserDirectory, k_ConfigFolderName, k_LogConfigurationFileName);

        /// <summary>
        /// The folders that hold a ULF license and a "licenses" folder of entitlement licenses.
        /// </summary>
        public static IEnumerable<string> LicensePaths => new[] { UnityCommonDirectory, UnityUserDirectory };

        /// <summary>
        /// The local copy of the services configuration downloaded for a cloud environment.
        /// </summary>
        public static string GetCachedRemoteServicesConfigurationFilePath(string environment)
        {
            return Path.Combine(UnityUserDirectory, k_ConfigFolderName, $"services-config.{environment.AsNormalizedFileName()}.json");
        }

        /// <summary>
        /// The name of a machine-wide <see cref="System.Threading.Mutex"/> for the given name.
        /// </summary>
        public static string GetMutexPath(string name)
        {
            return k_GlobalMutexPrefix + name.AsNormalizedFileName();
        }
    }
}
