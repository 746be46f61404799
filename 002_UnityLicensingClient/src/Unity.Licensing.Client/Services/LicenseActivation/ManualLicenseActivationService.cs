/*
 * Writes license activation request files to disk for offline activation, in two forms. The first
 * asks a licensing service for a Unity ALF stream, loads it as XML and saves it to a caller path
 * ending in .alf. The second has the injected generator build an entitlement request document and
 * saves it under a fixed file name. Both send the destination through the request writer, which
 * prepares the folder and then writes the XML. Both return the written path on success or the
 * first error on failure.
 */
using Microsoft.Extensions.Logging;
using System.IO;
using System.Xml;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Infrastructure.FileSystem;
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client.Services.LicenseActivation
{
    internal class ManualLicenseActivationService : IManualLicenseActivationService
    {
        const string k_ActivationRequestFileName = "licenseActivationFile.alf";

        readonly ILogger<ManualLicenseActivationService> m_Logger;
        readonly IXmlLicenseActivationRequestGenerator m_LicenseActivationRequestGenerator;
        readonly ILicenseActivationRequestWriter m_LicenseActivationRequestWriter;
        readonly IGenesisLicensingService m_GenesisLicensingService;

        public ManualLicenseActivationService(ILogger<ManualLicenseActivationService> logger,
            IXmlLicenseActivationRequestGenerator licenseActivationRequestGenerator,
            ILicenseActivationRequestWriter licenseActivationRequestWriter,
            IGenesisLicensingService genesisLicensingService)
        {
            m_Logger = logger;
            m_LicenseActivationRequestGenerator = licenseActivationRequestGenerator;
            m_LicenseActivationRequestWriter = licenseActivationRequestWriter;
            m_GenesisLicensingService = genesisLicensingService;
        }

        public Result<string> ProcessAlfGenerationRequest(string filePath = "", string unityVersion = "")
        {
            m_Logger.LogInformation("Processing ALF generation request for ULF: filePath={FilePath}, unityVersion={UnityVersion}", filePath, unityVersion);
            if (string.IsNullOrWhiteSpace(filePath))
            {
                filePath = LicensingClientPaths.UnityAlfPath;
                m_Logger.LogInformation("empty value for filePath so default will be used: {FilePath}", filePath);
            }

            var unityAlfStreamResult = m_GenesisLicensingService.GenerateAlf(unityVersion);
            if (!unityAlfStreamResult.Success)
            {
                m_Logger.LogError("Failed Unity alf generation: {Error}", unityAlfStreamResult.Error);
                return Result.Fail<string>(unityAlfStreamResult.Error);
            }

            var doc = new XmlDocument();
            // Load reads the whole stream, and malformed XML throws XmlException, which this
            // method does not catch.
            doc.Load(unityAlfStreamResult.Value);

            // The extension check runs after the ALF has been generated and parsed, so a path like
            // "out/request.txt" still costs a service call before it fails here.
            if (Path.GetExtension(filePath) != ".alf")
            {
                var alfSuffixResult = Result.Fail<string>("Invalid file path, it must have file extension .alf");
                m_Logger.LogError("Error in processing unity alf: {Error}", alfSuffixResult.Error);
                return alfSuffixResult;
            }

            // The path is split for the writer, which joins it again: "C:/req/unity.alf" becomes
            // folder "C:/req" and name "unity.alf". SaveFile runs only if the folder step
            // succeeded, and the error from either step becomes the returned result.
            var lastDirectoryResult = m_LicenseActivationRequestWriter.PrepareDestinationPath(Path.GetDirectoryName(filePath), Path.GetFileName(filePath))
                .OnSuccess(x => SaveFile(doc, x));

            if (!lastDirectoryResult.Success)
            {
                m_Logger.LogError("Error in processing unity alf: {Error}", lastDirectoryResult.Error);
            }
            else
            {
                m_Logger.LogInformation("Successfully generated request for ULF in {RequestDirPath}", lastDirectoryResult.Value);
            }

            return lastDirectoryResult;
        }

        public Result<string> ProcessEntitlementActivationRequest(ManualLicenseActivationRequest request)
        {
            if (request == null)
            {
                m_Logger.LogError("request cannot be null");
                return Result.Fail<string>("request cannot be null.");
            }

            m_Logger.LogInformation("Processing manual license activation: filePath=\"{request.FilePath}\", productName=\"{request.ProductName}\", productVersion=\"{request.ProductVersion}\"",
                request.FilePath, request.ProductName, request.ProductVersion);

            // The generator checks name and version, so an empty value comes back here as a failed
            // result rather than as an exception.
            var generatorResult = m_LicenseActivationRequestGenerator.GenerateRequest(request.ProductName, request.ProductVersion);
            if (!generatorResult.Success)
                return Result.Fail<string>(generatorResult.Error);

            // if user sets the filePath it will be first that will be saved, otherwise default
            // request folder from Unity toolset
            return GetOrCreatePath(request.FilePath, k_ActivationRequestFileName, LicensingClientPaths.EntitlementAlfPath)
                .OnSuccess(path => SaveFile(generatorResult.Value, path));
        }

        /// <summary>
        /// Treats requestFolderPath as a folder, not a file. A non-empty value is combined with the
        /// fixed request file name and prepared by the writer. Null or empty returns the default
        /// path untouched, with no folder preparation. A whitespace-only value is not empty, so it
        /// goes to the writer.
        /// </summary>
        Result<string> GetOrCreatePath(string requestFolderPath, string activationFileName, string defaultPath)
        {
            // if user sets the filePath it will be first that will be saved, otherwise default
            // request folder from Unity toolset
            return !string.IsNullOrEmpty(requestFolderPath)
                ? m_LicenseActivationRequestWriter.PrepareDestinationPath(requestFolderPath, activationFileName)
                : Result.Ok(defaultPath);
        }

        /// <summary>
        /// Adapts the writer's untyped result to Result&lt;string&gt; so it can end an OnSuccess
        /// chain, carrying the path through as the value.
        /// </summary>
        Result<string> SaveFile(XmlDocument doc, string path)
        {
            var writeResult = m_LicenseActivationRequestWriter.WriteRequest(doc, path);
            if (!writeResult.Success)
                return Result.Fail<string>(writeResult.Error);

            return Result.Ok(path);
        }
    }
}
