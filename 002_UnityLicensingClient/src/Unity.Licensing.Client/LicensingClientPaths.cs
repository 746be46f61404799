/*
 * Builds license file locations under the Unity user directory. The entitlement license and
 * floating lease files go in its licenses subfolder, and the two activation request files sit at
 * its root.
 */
using System.IO;

using Unity.Licensing.Platform.FileSystem;

namespace Unity.Licensing.Client
{
    public class LicensingClientPaths
    {
        internal const string UnityEntitlementLicenseFileName = "UnityEntitlementLicense.xml";
        internal const string EntitlementAlfName = "licenseActivationFile.alf";
        internal const string UnityAlfName = "Unity_lic.alf";

        internal static string UnityEntitlementLicenseFilePath => Path.Combine(
            UnityPaths.UnityUserDirectory, "licenses", UnityEntitlementLicenseFileName);

        internal static string EntitlementAlfPath => Path.Combine(
            UnityPaths.UnityUserDirectory, EntitlementAlfName);

        internal static string UnityAlfPath => Path.Combine(
            UnityPaths.UnityUserDirectory, UnityAlfName);

        /// <summary>
        /// The lease token becomes the file name, so token abc gives licenses/abc.xml under the
        /// user directory.
        /// </summary>
        public static string BuildFloatingLicenseFilePath(string leaseToken)
        {
            return Path.Combine(UnityPaths.UnityUserDirectory, "licenses", $"{leaseToken}.xml");
        }
    }
}
