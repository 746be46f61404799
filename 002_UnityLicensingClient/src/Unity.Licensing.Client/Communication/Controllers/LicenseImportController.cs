/*
 * Imports a license file named in an IPC request, choosing the import path by the file's
 * extension. A ".ulf" file is handled in four steps, each of which can end the request with an
 * error response. First it is read and then validated against the certificate store and the
 * machine context. Next it is copied to the shared ULF location inside an entitlement-resolver
 * transaction, and the transaction is executed. Finally, the request succeeds only if the
 * license's serial shows up among the resolver's entitlement groups. ".xml" files are handed to
 * ImportEntitlementBasedLicense.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Client.Services.Helpers;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.Ipc.Messages;
using Unity.Licensing.Platform;
using Unity.Licensing.Platform.FileSystem;

namespace Unity.Licensing.Client.Communication.Controllers
{
    /// <summary>
    /// A controller to import a license file.
    /// </summary>
    public partial class LicenseImportController : Controller<LicenseImportRequest>
    {
        #region Fields

        private readonly ILogger<LicenseImportController> m_Logger;
        private readonly IEntitlementResolverProvider m_EntitlementResolverProvider;
        private readonly IFileSystem m_FileSystem;
        private readonly ILicensePublicKeyCertificateStore m_CertificateStore;
        private readonly IContextProvider m_ContextProvider;
        private readonly IContextValidator m_ContextValidator;
        private readonly IRuntimeInfo m_RuntimeInfo;

        #endregion

        #region Constructors
        /// <summary>
        /// Create a new instance of <see cref="LicenseImportController"/>.
        /// </summary>
        /// <param name="logger">Logger instance.</param>
        /// <param name="certificateStore">License public key certificate store.</param>
        /// <param name="contextProvider">Context provider.</param>
        /// <param name="contextValidator">Context validator.</param>
        /// <param name="runtimeInfo">Runtime information.</param>
        /// <param name="entitlementResolverProvider">Entitlement resolver provider.</param>
        /// <param name="fileSystem">File system.</param>
        public LicenseImportController(ILogger<LicenseImportController> logger, ILicensePublicKeyCertificateStore certificateStore, IContextProvider contextProvider, IContextValidator contextValidator, IRuntimeInfo runtimeInfo, IEntitlementResolverProvider entitlementResolverProvider, IFileSystem fileSystem)
        {
            m_CertificateStore = certificateStore;
            m_ContextProvider = contextProvider;
            m_ContextValidator = contextValidator;
            m_RuntimeInfo = runtimeInfo;
            m_EntitlementResolverProvider = entitlementResolverProvider;
            m_FileSystem = fileSystem;
            m_Logger = logger;
        }

        #endregion

        #region Methods
        /// <inheritdoc />
        public override Response HandleRequest(LicenseImportRequest request)
        {
            // The null-conditional makes a null request look like an empty path, so a null
            // request, an empty path and a path to a missing file all get the same 400 response.
            if (string.IsNullOrEmpty(request?.LicensePath) || !m_FileSystem.FileExists(request.LicensePath))
            {
                var str = "Request parameter 'LicensePath' cannot be null or empty and should exist on disk.";
                m_Logger.LogWarning(str);
                return new LicenseImportResponse()
                {
                    ResponseCode = (int)System.Net.HttpStatusCode.BadRequest,
                    ResponseStatus = str
                };
            }

            m_Logger.LogInformation("Trying to import license file: {request.LicensePath}...", request.LicensePath);
            // GetExtension keeps the leading dot and its case, and the switch matches exactly.
            // "a.ulf" goes to the ULF path, but "a.ULF" or a path with no extension reaches the
            // default case and gets a 400.
            var ext = Path.GetExtension(request.LicensePath);
            switch (ext)
            {
                case ".ulf":
                    return ImportUlfLicense(request.LicensePath);
                case ".xml":
                    return ImportEntitlementBasedLicense(request.LicensePath);
                default:
                    var message = "Cannot import unsupported license file type (" + ext + "): " + request.LicensePath;
                    return new LicenseImportResponse()
                    {
                        ResponseCode = (int)System.Net.HttpStatusCode.BadRequest,
                        ResponseStatus = message
                    };
            }
        }

        /// <summary>
        /// The returned code shows where the import stopped. A read or validation failure gives
        /// 400. A failure in the copy or the resolver update gives 500. A serial missing from the
        /// entitlement groups also gives 500, and only a fully confirmed import gives 200. The
        /// async read is waited on synchronously.
        /// </summary>
        private Response ImportUlfLicense(string licensePath)
        {
            //Load license first
            var ulfReadResult = UlfLicensingUtilities.ReadUlfLicense(licensePath, m_CertificateStore).ConfigureAwait(false).GetAwaiter().GetResult();
            if (ulfReadResult.Success == false)
            {
                m_Logger.LogError(ulfReadResult.Error);
                return new LicenseImportResponse()
                {
                    ResponseCode = (int)System.Net.HttpStatusCode.BadRequest,
                    ResponseStatus = ulfReadResult.Error
                };
            }

            //Then, apply normal ULF validation process
            var ulfValidationResult = UlfLicensingUtilities.ValidateLicenseData(ulfReadResult.Value, m_CertificateStore, m_ContextProvider, m_ContextValidator, m_RuntimeInfo);
            if (ulfValidationResult.Success == false)
            {
                m_Logger.LogError(ulfValidationResult.Error);
                return new LicenseImportResponse()
                {
                    ResponseCode = (int)System.Net.HttpStatusCode.BadRequest,
                    ResponseStatus = ulfValidationResult.Error
                };
            }

            // The transaction is opened before the file is copied, so the later Execute works from
            // the newly copied license. An early return from the catch leaves the block without
            // calling Execute, but the using still disposes the transaction.
            using (var transaction = m_EntitlementResolverProvider.BeginTransaction(
                       null, null, UpdateResolverSource.Unknown))
            {
                try
                {
                    m_FileSystem.EnsureUnityCommonDirectoryFolderExistAndWritable();
                    // The overwrite flag is true, so an earlier ULF at the target path is
                    // replaced.
                    m_FileSystem.CopyFile(licensePath, UnityPaths.UlfLicensePath, true);
                }
                catch (Exception e)
                {
                    var error = $"An error occurred during the import of ULF file. Error: {e.Message}";
                    m_Logger.LogError(error);
                    return new LicenseImportResponse()
                    {
                        ResponseCode = (int)System.Net.HttpStatusCode.InternalServerError,
                        ResponseStatus = error
                    };
                }

                // The copy has already happened at this point, so a failed Execute returns 500
                // with the new file left in place.
                var updateResolverResult = transaction.Execute();
                if (!updateResolverResult.Success)
                {
                    return new LicenseImportResponse()
                    {
                        ResponseCode = (int)System.Net.HttpStatusCode.InternalServerError,
                        ResponseStatus = $"Could not update resolver after a ULF license import. Details: {updateResolverResult.Error}"
                    };
                }
            }

            //IMPORTANT: Verify we have this serial number in our entitlement groups and only at that point return success
            var groups = m_EntitlementResolverProvider.GetAllEntitlementGroupsDetails();
            // This check runs after the transaction is disposed, against the resolver's current
            // groups. Any group whose identifier matches the serial read from the file counts as a
            // match.
            var actualSerial = ulfReadResult.Value.SerialRaw;
            bool exists = groups.Any( e =>  e.IdentifierEquals(actualSerial));
            if (!exists)
            {
                return new LicenseImportResponse()
                {
                    ResponseCode = (int)System.Net.HttpStatusCode.InternalServerError,
                    ResponseStatus = $"Imported ULF file but license was not found in resolver!"
                };
            }

            return new LicenseImportResponse()
            {
                ResponseCode = (int)System.Net.HttpStatusCode.OK,
                ResponseStatus = "Successfully imported ULF license file"
            };
        }
        #endregion
    }
}
