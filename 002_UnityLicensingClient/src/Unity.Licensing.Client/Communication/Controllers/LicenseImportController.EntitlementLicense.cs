/*
 * Imports an entitlement-based license file. The file is first loaded against the Unity public
 * certificate. It is then copied into the licenses folder of the Unity user directory while a
 * resolver transaction is held, and executing that transaction rebuilds the resolver. Success is
 * reported only when the resolver provider then lists one of the license's entitlement groups.
 * Each failing step ends with a LicenseImportResponse carrying an HTTP status code: 400 when the
 * file cannot be loaded, 500 for every later failure.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Services.Helpers;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.License;
using Unity.Licensing.Ipc.Messages;
using Unity.Licensing.Platform.FileSystem;

namespace Unity.Licensing.Client.Communication.Controllers
{
    public partial class LicenseImportController
    {
        private Response ImportEntitlementBasedLicense(string licensePath)
        {
            //Load license first: it must be signed with the Unity certificate
            UnityLicense license;
            try
            {
                // Any exception from loading, including a failed certificate check, becomes a 400
                // before anything is written to disk.
                license = UnityLicense.GetLicense(licensePath, m_CertificateStore.UnityPublicCertificate);
            }
            catch (Exception e)
            {
                var error = $"Unable to read the license file {licensePath}. Error: {e.Message}";
                m_Logger.LogError(error);
                return new LicenseImportResponse()
                {
                    ResponseCode = (int)System.Net.HttpStatusCode.BadRequest,
                    ResponseStatus = error
                };
            }

            using (var transaction = m_EntitlementResolverProvider.BeginTransaction(
                       null, null, UpdateResolverSource.Unknown))
            {
                try
                {
                    // Only the file name is kept, so importing "/tmp/a.xml" writes
                    // "licenses/a.xml" under the user directory and replaces an earlier imported
                    // file with the same name.
                    var destinationPath = Path.Combine(UnityPaths.UnityUserDirectory, "licenses", Path.GetFileName(licensePath));
                    m_FileSystem.EnsureDirectoryPathToFile(destinationPath);
                    m_FileSystem.CopyFile(licensePath, destinationPath, true);
                }
                catch (Exception e)
                {
                    var error = $"An error occurred during the import of the license file. Error: {e.Message}";
                    m_Logger.LogError(error);
                    // Returning here leaves the using block, which disposes the transaction
                    // without calling Execute.
                    return new LicenseImportResponse()
                    {
                        ResponseCode = (int)System.Net.HttpStatusCode.InternalServerError,
                        ResponseStatus = error
                    };
                }

                var updateResolverResult = transaction.Execute();
                if (!updateResolverResult.Success)
                {
                    return new LicenseImportResponse()
                    {
                        ResponseCode = (int)System.Net.HttpStatusCode.InternalServerError,
                        ResponseStatus = $"Could not update resolver after a license import. Details: {updateResolverResult.Error}"
                    };
                }
            }

            //Verify the entitlement groups of the license are in our entitlement groups and only at that point return success
            var groups = m_EntitlementResolverProvider.GetAllEntitlementGroupsDetails().ToList();
            // True when at least one imported group matches a resolver group by identifier. A
            // license with no groups fails here with 500, even though its file has already been
            // copied.
            bool exists = license.EntitlementGroups.Any(imported => groups.Any(e => e.IdentifierEquals(imported.Identifier)));
            if (!exists)
            {
                return new LicenseImportResponse()
                {
                    ResponseCode = (int)System.Net.HttpStatusCode.InternalServerError,
                    ResponseStatus = $"Imported license file but license was not found in resolver!"
                };
            }

            return new LicenseImportResponse()
            {
                ResponseCode = (int)System.Net.HttpStatusCode.OK,
                ResponseStatus = "Successfully imported license file"
            };
        }
    }
}
