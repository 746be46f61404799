/*
 * Sorts a list of license file paths by extension and parses each one into a result: at most one
 * signed ULF license, any number of XML Unity licenses, and a per-path error for files that failed
 * to parse. Both parsers get their public certificates from the injected store. Each file is
 * handled in its own try block, so one bad file is recorded and logged while the loop carries on
 * with the rest. Files with other extensions are only logged.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.License;
using Unity.Licensing.EntitlementResolver.Ulf;

namespace Unity.Licensing.Client.Services.Helpers
{
    public class LicenseFilesMapper
    {
        const string k_UlfExtension = ".ulf";
        const string k_LicenseExtension = ".xml";

        readonly ILogger<LicenseFilesMapper> m_Logger;
        readonly ILicensePublicKeyCertificateStore m_PublicKeyCertificateStore;

        #region ResultModel
        /// <summary>
        /// Holds the outcome of one mapping call; a fresh instance is built per call, so nothing is
        /// shared between calls.
        /// </summary>
        public class Result
        {
            public UlfLicense UlfLicense { get; set; }

            public List<UnityLicense> Licenses { get; } = new();

            public IDictionary<string, EntitlementGroupError> NotMappedLicenses { get; } = new Dictionary<string, EntitlementGroupError>();
        }
        #endregion

        public LicenseFilesMapper(ILogger<LicenseFilesMapper> logger, ILicensePublicKeyCertificateStore publicKeyCertificateStore)
        {
            m_Logger = logger;
            m_PublicKeyCertificateStore = publicKeyCertificateStore;
        }

        /// <summary>
        /// Maps license files to Result object.
        /// </summary>
        /// <param name="files">Files (list of file paths) that needs to be mapped.</param>
        /// <param name="ignoreUlfLicenseFiles">
        ///     Ignore ULF licenses, when mapping the license file list.
        ///     That argument is targeting auxiliary metering requests,
        ///     for our unity-floating-client service.
        /// </param>
        /// <returns><see cref="Result"/></returns>
        public Result MapLicenseFilesToResult(IEnumerable<string> files, bool ignoreUlfLicenseFiles = false)
        {
            var result = new Result();
            foreach (var file in files)
            {
                try
                {
                    // The switch compares the extension exactly, so "a.ULF" or "a.Xml" match
                    // neither case and fall to the unsupported branch.
                    var fileExtension = Path.GetExtension(file);
                    switch (fileExtension)
                    {
                        case k_UlfExtension:
                            // continue here leaves the switch and moves straight to the next file,
                            // so an ignored ULF is neither parsed nor logged.
                            if (ignoreUlfLicenseFiles) continue;
                            // Only the first ULF in list order is kept: for ["a.ulf", "b.ulf"],
                            // b.ulf is logged as a duplicate and never parsed.
                            if (result.UlfLicense != null)
                            {
                                m_Logger.LogWarning("Ignoring duplicate ULF file: {LicenseFile}. Already loaded file {UlfLicense.Path}", file, result.UlfLicense.Path);
                                continue;
                            }
                            result.UlfLicense = UlfLicense.Parse(file, m_PublicKeyCertificateStore.UlfLicensePublicCertificate);
                            m_Logger.LogInformation("Successfully parsed (ULF) license {LicenseFile}", file);
                            break;
                        case k_LicenseExtension:
                            result.Licenses.Add(UnityLicense.GetLicense(file, m_PublicKeyCertificateStore.UnityPublicCertificate));
                            m_Logger.LogInformation("Successfully parsed license {LicenseFile}", file);
                            break;
                        default:
                            m_Logger.LogWarning("Skipping unsupported license file type ({Extension}): {LicenseFile}", fileExtension, file);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Parse failures that surface as InvalidDataException are recorded as
                    // SignatureNotVerified, and every other exception type is mapped to
                    // ProductUpdateNotAllowed. The file path is the dictionary key.
                    if (ex is InvalidDataException)
                    {
                        result.NotMappedLicenses.Add(file, EntitlementGroupError.SignatureNotVerified);
                    }
                    else
                    {
                        result.NotMappedLicenses.Add(file, EntitlementGroupError.ProductUpdateNotAllowed);
                    }
                    m_Logger.LogError(ex, "Exception caught while parsing license {LicenseFile}", file);
                }
            }
            return result;
        }
    }
}
