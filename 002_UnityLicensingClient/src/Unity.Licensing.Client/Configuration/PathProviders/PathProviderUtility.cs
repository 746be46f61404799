/*
 * Lists candidate license files across the directories in UnityPaths.LicensePaths. For each
 * directory in turn, it yields every .xml file in its "licenses" subfolder, then "Unity_lic.ulf"
 * from the directory itself if that file exists. Enumeration is lazy, so the file system is
 * queried only as the caller iterates, and each new enumeration queries it again.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.Licensing.Platform.FileSystem;

namespace Unity.Licensing.Client.Configuration.PathProviders
{
    static class PathProviderUtility
    {
        private const string k_UlfLicenseFile = "Unity_lic.ulf";

        public const string UlfLicenseFileExtension = ".ulf";
        public const string LicenseFileExtension = ".xml";

        public static IEnumerable<string> DefaultLicenseFilePaths
        {
            get
            {
                foreach (var directoryPath in UnityPaths.LicensePaths)
                {
                    foreach (var licenseFile in GetLicenseFilePaths(directoryPath))
                    {
                        yield return licenseFile;
                    }

                    if (TryGetUlfLicenseFilePath(directoryPath, out var ulfFile))
                    {
                        yield return ulfFile;
                    }
                }
            }
        }

        private static bool TryGetUlfLicenseFilePath(string directoryPath, out string ulfLicensePath)
        {
            // The combined path is assigned even when the file is absent; callers must rely on the
            // return value, not the out value.
            ulfLicensePath = Path.Combine(directoryPath, k_UlfLicenseFile);
            if (File.Exists(ulfLicensePath))
            {
                return true;
            }

            return false;
        }

        private static IEnumerable<string> GetLicenseFilePaths(string directoryPath)
        {
            var licenseDirectory = Path.Combine(directoryPath, "licenses");
            if (!Directory.Exists(licenseDirectory))
            {
                return Enumerable.Empty<string>();
            }

            // The "*.xml" search is turned into a set, which drops duplicate paths; a set's
            // iteration order is not guaranteed to match the order GetFiles returned.
            var xmlLicenseFiles = Directory.GetFiles(licenseDirectory, "*" + LicenseFileExtension).ToHashSet();
            if (!xmlLicenseFiles.Any())
            {
                return Enumerable.Empty<string>();
            }

            return xmlLicenseFiles;
        }
    }
}
