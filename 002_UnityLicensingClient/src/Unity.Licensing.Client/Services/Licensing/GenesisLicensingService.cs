/*
 * Fetches, writes, deletes and activates licenses through the Genesis client, in two families of
 * flows. The entitlement flow downloads an XML license and saves it to a fixed path, or deletes
 * that file when the server reports code 404005. The ULF flows each create an UlfTransaction, then
 * chain steps with OnSuccess: build or load a request stream, send it, obtain a license response,
 * then write or delete the local ULF file. Each step stores its output (RxId, request and response
 * streams) on the transaction for the next step, and the transaction disposes those streams when
 * the flow ends. Entitlement file access is serialized on a static lock, and ULF saving goes
 * through two Polly retry policies.
 */
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Retry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using Unity.Licensing.Client.Services.Helpers;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.ActivationLicenseFile.Xml.Schema;
using Unity.Licensing.EntitlementResolver.Ulf;
using Unity.Licensing.Genesis;
using Unity.Licensing.Genesis.Models;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Platform;
using Unity.Licensing.Platform.FileSystem;

namespace Unity.Licensing.Client.Services.Licensing;

/// <summary>
/// Results carry numeric codes that callers can branch on: 1400 for unreadable or invalid licenses,
/// 1404 for a missing ULF file, 1500 for local generation, deletion or save failures, 5000 for
/// exceptions in the entitlement update, and server codes passed through unchanged.
/// </summary>
public class GenesisLicensingService : IGenesisLicensingService
{
    private readonly ILogger<GenesisLicensingService> m_Logger;
    private readonly IGenesisClient m_GenesisClient;
    private readonly IFileSystem m_FileSystem;
    private readonly IContextProvider m_ContextProvider;
    private readonly IContextValidator m_ContextValidator;
    private readonly IRuntimeInfo m_RuntimeInfo;
    private readonly ILicensePublicKeyCertificateStore m_CertificateStore;
    /// <summary>
    /// Wraps only the ULF file write in WriteLicenseFile.
    /// </summary>
    private readonly AsyncRetryPolicy m_UlfSaveRetryPolicy;
    /// <summary>
    /// Wraps only the folder and permission setup in WriteLicenseFile, before the save.
    /// </summary>
    private readonly RetryPolicy m_EnsureUnityDirectoryPolicy;
    private readonly IPermissionService m_PermissionService;
    /// <summary>
    /// When UpdateUlfLicense fails with this code, the local ULF file is deleted and the deletion
    /// result replaces the failure.
    /// </summary>
    private const int k_SerialActivationErrorCode = 448;
    /// <summary>
    /// When UpdateUlfLicense fails with this code, the local ULF file is deleted but the original
    /// failure is still returned.
    /// </summary>
    private const int k_PeRevokedErrorCode = 20129;

    public GenesisLicensingService(ILogger<GenesisLicensingService> logger, IGenesisClient genesisClient, IFileSystem fileSystem, IContextProvider contextProvider, IContextValidator contextValidator, ILicensePublicKeyCertificateStore certificateStore, IPermissionService permissionService, IRuntimeInfo runtimeInfo = null)
    {
        m_Logger = logger;
        m_GenesisClient = genesisClient;
        m_FileSystem = fileSystem;
        m_ContextProvider = contextProvider;
        m_ContextValidator = contextValidator;
        m_CertificateStore = certificateStore;
        m_PermissionService = permissionService;
        // A null runtimeInfo falls back to the platform default, so the constructor can be called
        // without one.
        m_RuntimeInfo = runtimeInfo ?? PlatformHelper.RuntimeInfo;

        // Yields three randomized delays with a median first delay of 100 ms, so the ULF save runs
        // at most four times before the last exception propagates.
        var jitter = Polly.Contrib.WaitAndRetry.Backoff.DecorrelatedJitterBackoffV2(TimeSpan.FromMilliseconds(100), 3);
        m_UlfSaveRetryPolicy = Polly.Policy
            .Handle<Exception>()
            .WaitAndRetryAsync(jitter,
                (exception, span, retryCount, _) =>
                {
                    m_Logger.LogError(
                        exception,
                        "An error occurred while saving the ULF license (attempt {RetryCount}/{TotalRetryCount} will try again in {TotalMilliseconds}ms): {ExceptionMessage}",
                        retryCount,
                        3,
                        (int)span.TotalMilliseconds,
                        exception.Message);
                });

        // Two fixed 100 ms delays give at most three attempts. Any exception type is retried,
        // including the one thrown when the permission service reports failure.
        m_EnsureUnityDirectoryPolicy = Polly.Policy
            .Handle<Exception>()
            .WaitAndRetry(Enumerable.Range(1, 2).Select(_ => TimeSpan.FromMilliseconds(100)),
                (exception, span, retryCount, _) =>
                {
                    m_Logger.LogError(
                        exception,
                        "An error occurred while creating and setting permission on: {UnityCommonDirectory} (attempt {RetryCount}/{TotalRetryCount} will try again in {TotalMilliseconds}ms): {ExceptionMessage}",
                        UnityPaths.UnityCommonDirectory,
                        retryCount,
                        3,
                        (int)span.TotalMilliseconds,
                        exception.Message);
                });
    }

    public Task<ResultWithCode<ActivationManagementResponse>> UpdateActivations(ActivationManagementRequest request)
    {
        // The context is filled in only when the caller left it null, so a context supplied by the
        // caller is sent unchanged.
        request.Context ??= m_ContextProvider.Dump();
        return m_GenesisClient.UpdateActivations(request);
    }

    public async Task<ResultWithCode<string>> UpdateEntitlementLicenseFile()
    {
        try
        {
            m_Logger.LogInformation("Attempting to contact genesis update license api");
            var result = await m_GenesisClient.UpdateLicenses(new UpdateLicenseRequest
            {
                Context = m_ContextProvider.Dump() as Dictionary<string, string>
            });

            if (result.Success)
            {
                // Parsing or saving errors inside WriteEntitlementLicense throw and end up in the
                // catch below with code 5000.
                var writeResult = WriteEntitlementLicense(result);

                // On success the string value is empty and only the code matters; it is the code
                // from the Genesis response, carried through Result.From.
                return Result.Ok(string.Empty, writeResult.Code);
            }

            // Code 404005 means the server has no activation for this machine, so the local
            // entitlement file is removed to match.
            if (result.Code == 404005)
            {
                var errorMessage = "No license activation found for this computer.";

                var deleteResult = DeleteRevokedEntitlementLicense();
                // For example, if the file existed and was deleted, the message becomes "No
                // license activation found for this computer. Entitlement license file deleted."
                // If there was no file, Value is null and no suffix is added.
                var message = deleteResult.Success ? deleteResult.Value : deleteResult.Error;

                if (!string.IsNullOrWhiteSpace(message))
                {
                    errorMessage = errorMessage + " " + message;
                }

                m_Logger.LogDebug(errorMessage);

                // The result fails even when the deletion succeeded, because the license is gone
                // either way.
                return Result.Fail<string>(result.Code, errorMessage);
            }
            
            m_Logger.LogWarning($"Failed to update license file. [Code: {result.Code}] {result.Error}");
            return Result.Fail<string>(result.Code, result.Error);
        }
        catch (Exception e)
        {
            m_Logger.LogError(e, "Exception caught while trying to update license: {LicensingClientPaths.UnityEntitlementLicenseFilePath}", LicensingClientPaths.UnityEntitlementLicenseFilePath);
            // Any exception, including a network or XML parse error, becomes code 5000 with the
            // exception message.
            return Result.Fail<string>(5000, e.Message);
        }
    }

    /// <summary>
    /// Delete the entitlement license file when floating revoked
    /// </summary>
    private ResultWithCode<string> DeleteRevokedEntitlementLicense()
    {
        // Shares the static lock with WriteEntitlementLicense, so a delete and a write of the same
        // file never overlap within the process.
        lock (s_EntitlementFileLock)
        {
            if (m_FileSystem.FileExists(LicensingClientPaths.UnityEntitlementLicenseFilePath))
            {
                m_Logger.LogInformation("Trying to delete entitlement license file...");

                // Only IOException and UnauthorizedAccessException are retried, with exponential
                // delays of about 20, 40 and 80 ms. ExecuteAndCapture never throws: any other
                // exception, or a fourth failure, shows up as a Failure outcome.
                var result = Policy
                    .Handle<Exception>(ex => ex is IOException or UnauthorizedAccessException)
                    .WaitAndRetry(Polly.Contrib.WaitAndRetry.Backoff.ExponentialBackoff(TimeSpan.FromMilliseconds(20), 3),
                        (exception, sleep, retry, _) =>
                        {
                            m_Logger.LogError("An error occured while trying to delete {LicensingClientPaths.UnityEntitlementLicenseFileName} ({exception.Message}). Attempt #{Retry}, will try again in {SleepMs}ms", "UnityEntitlementLicense.xml", exception.Message, retry, (int)sleep.TotalMilliseconds);
                        })
                    .ExecuteAndCapture(() =>
                    {
                        m_FileSystem.DeleteFile(LicensingClientPaths.UnityEntitlementLicenseFilePath);
                    });

                if (result.Outcome == OutcomeType.Failure)
                {
                    // A failed delete returns 1500, and its error text is appended to the 404005
                    // message by the caller.
                    return Result.Fail<string>(1500, "Unable to delete the entitlement license file.");
                }

                m_Logger.LogInformation("Entitlement license file deleted. UnityEntitlementLicense.xml");

                // Success reuses code 404005 so the result matches the server response that
                // triggered it.
                return Result.Ok("Entitlement license file deleted.", 404005);
            }
            else
            {
                m_Logger.LogDebug("Entitlement license doesn't exist, ignore and continue");
                // A missing file counts as success with a null value, so the caller adds no extra
                // text.
                return Result.Ok<string>(default, 404005);
            }
        }
    }

    private ResultWithCode WriteEntitlementLicense(ResultWithCode<Stream> genesisResult)
    {
        m_Logger.LogInformation("Trying to write updated entitlement license file...");

        // The using disposes the response stream once it has been parsed, so genesisResult.Value
        // must not be read again afterward.
        using var licenseStream = genesisResult.Value;
        var licenseResponse = new XmlDocument();
        // Parsing happens outside the lock and before the save, so an invalid response throws
        // before the existing file is overwritten.
        licenseResponse.Load(licenseStream);

        lock (s_EntitlementFileLock)
        {
            m_FileSystem.EnsureDirectoryPathToFile(LicensingClientPaths.UnityEntitlementLicenseFilePath);
            licenseResponse.Save(LicensingClientPaths.UnityEntitlementLicenseFilePath);
        }

        m_Logger.LogInformation("Successfully updated license file");
        return Result.From(genesisResult);
    }

    public Task<ResultWithCode<GetSeatsResponse>> GetSeats(GetSeatsRequest request)
    {
        return m_GenesisClient.GetSeats(request);
    }

    /// <summary>
    /// Builds the license request from the context provider and runtime info, saves it into a
    /// MemoryStream and rewinds it to position 0 so the next reader starts at the beginning. The
    /// caller owns the returned stream.
    /// </summary>
    public Result<Stream> GenerateAlf(string unityVersion = "2017.2.0")
    {
        try
        {
            // An explicit null or empty argument bypasses the parameter default, so it is replaced
            // with the same fallback version here.
            if (string.IsNullOrEmpty(unityVersion))
            {
                m_Logger.LogInformation("Generate alf with default UnityVersion: {UnityVersionFallback}", "2017.2.0");
                unityVersion = "2017.2.0";
            }

            var license = UlfLicensingUtilities.GenerateUlfLicenseRequest(m_ContextProvider, unityVersion, m_RuntimeInfo);
            var xmldoc = license.ToXmlDocument();

            var stream = new MemoryStream();
            xmldoc.Save(stream);
            stream.Seek(0, SeekOrigin.Begin);

            return Result.Ok<Stream>(stream);
        }
        catch (Exception e)
        {
            var error = "An error occured while generating the ULF request: " + e.Message;
            m_Logger.LogError(e, error);

            return Result.Fail<Stream>(error);
        }
    }

	/// <summary>
	/// Activation runs in order: generate the request, send it (which records a first RxId), begin
	/// the activation transaction (which replaces RxId), fetch the license with that RxId, then
	/// validate and write it. A null serial requests a Personal license, and any other value a Pro
	/// license.
	/// </summary>
	public async Task<ResultWithCode<string>> ActivateUlfLicense(string serial = null, string unityVersion = "2017.2.0")
    {
        var transaction = new UlfTransaction(m_Logger, LicenseCommand.Activate, serial);
		try
		{
			var result = await SetActivationRequestStream(transaction, unityVersion)
				.OnSuccess(SendLicenseData)
				.OnSuccess(StartUlfActivation)
				.OnSuccess(GetUlfLicense)
				.OnSuccess(WriteLicenseFile);

			return GetTransactionResult(result);
		}
		finally
		{
			if (transaction != null)
			{
				// Disposal runs whether the chain succeeded, failed or threw, so the request and
				// response streams held by the transaction are always released.
				await transaction.DisposeAsync();
			}
		}
    }

    public async Task<ResultWithCode<string>> UpdateUlfLicense()
    {
        var transaction = new UlfTransaction(m_Logger, LicenseCommand.Update);
		try
		{
			// Update reads and revalidates the existing ULF file, refreshes its system info, sends
			// it, and overwrites the file with the server's response.
			var result = await SetUlfRequestFromFile(transaction)
				.OnSuccess(SendLicenseData)
				.OnSuccess(GetUlfLicense)
				.OnSuccess(WriteLicenseFile)
				.OnFailure(async (ResultWithCode<UlfTransaction> result) =>
				{
					if (result.Code == k_SerialActivationErrorCode)
					{
						transaction.Info($"ULF license activation is invalid. Removing ULF license. [Error code: {result.Code:G}]");
						return await DeleteLicenseFile(transaction);
					}
					if (result.Code == k_PeRevokedErrorCode)
					{
						transaction.Info($"ULF license revoked. Removing ULF license. [Error code: {result.Code:G}]");
						await DeleteLicenseFile(transaction);
					}
					return result;
				});

			return GetTransactionResult(result);
		}
		finally
		{
			if (transaction != null)
			{
				await transaction.DisposeAsync();
			}
		}
    }

    public async Task<ResultWithCode<string>> ReturnUlfLicense()
    {
        var transaction = new UlfTransaction(m_Logger, LicenseCommand.Return);
		try
		{
			// Return never writes a new file. Once the server has answered GetUlfLicense, the
			// local ULF file is deleted, and the response stream is only disposed.
			var result = await SetUlfRequestFromFile(transaction)
				.OnSuccess(SendLicenseData)
				.OnSuccess(GetUlfLicense)
				.OnSuccess(DeleteLicenseFile);

			return GetTransactionResult(result);
		}
		finally
		{
			if (transaction != null)
			{
				await transaction.DisposeAsync();
			}
		}
    }

    private async Task<ResultWithCode<UlfTransaction>> GetUlfLicense(UlfTransaction transaction)
    {
        transaction.Debug($"Getting ULF license request for {transaction.Command:G} operation");
        var requestStream = transaction.LicenseRequestStream;
        var command = transaction.Command;

		// RxId comes from an earlier step, either SendLicenseData or StartUlfActivation. A null or
		// empty RxId stops the flow with 502 before the server is called.
		if (string.IsNullOrEmpty(transaction.RxId))
		{
			return Result.Fail(502, $"rxId not found in UlfTransaction ({transaction.Command:G})", transaction);
		}
	    var licenseResult = await m_GenesisClient.GetUlfLicense(requestStream, command, transaction.TxId, transaction.RxId);
        if (!licenseResult.Success)
        {
            return Result.Fail(licenseResult.Code, licenseResult.Error, transaction);
        }

        // The response stream is owned by the transaction from here on and is disposed with it.
        transaction.LicenseResponseStream = licenseResult.Value;
        return Result.Ok(transaction);
    }

    private async Task<ResultWithCode<UlfTransaction>> SendLicenseData(UlfTransaction transaction)
    {
        transaction.Debug($"Sending ULF license request for {transaction.Command:G} operation");
        // The request content is copied before sending, and the copy becomes the request stream
        // for the later GetUlfLicense call. This lets the same ULF data be sent twice.
        var ulfStreamForSecondRequest = new MemoryStream();
        await transaction.LicenseRequestStream.CopyToAsync(ulfStreamForSecondRequest);

        var licenseResult = await m_GenesisClient.SendLicenseData(transaction.LicenseRequestStream, transaction.Command, transaction.TxId);
        if (!licenseResult.Success)
        {
            return Result.Fail(licenseResult.Code, licenseResult.Error, transaction);
        }

        // A missing response body leaves RxId null, which makes GetUlfLicense fail with 502 unless
        // StartUlfActivation sets it first.
        transaction.RxId = licenseResult.Value?.Rx;
        transaction.LicenseRequestStream = ulfStreamForSecondRequest;

        return Result.Ok(transaction, licenseResult.Code);
    }

    private async Task<ResultWithCode<UlfTransaction>> StartUlfActivation(UlfTransaction transaction)
    {
        // The constructor trims the serial, so a whitespace-only serial becomes an empty string
        // rather than null and is still treated as Pro.
        var isPersonalLicense = transaction.SerialNumber is null;

        transaction.Debug($"Sending ULF activation transaction request for {(isPersonalLicense ? "Personal" : "Pro")} license");
        var request = isPersonalLicense ? UlfLicenseTransactionRequest.ForPersonalLicense() : UlfLicenseTransactionRequest.ForProLicense(transaction.SerialNumber);
        var licenseResult = await m_GenesisClient.BeginUlfLicenseTransaction(request, transaction.TxId);
        if (!licenseResult.Success)
        {
            return Result.Fail(licenseResult.Code, licenseResult.Error, transaction);
        }
        // This RxId overwrites the one from SendLicenseData and is the value GetUlfLicense uses
        // during activation.
        transaction.RxId = licenseResult.Value?.Transaction?.Rx;

        return Result.Ok(transaction);
    }

    private Task<ResultWithCode<UlfTransaction>> SetActivationRequestStream(UlfTransaction transaction, string unityVersion)
    {
        transaction.Debug($"Generating ULF for {transaction.Command:G} request");

        var ulfResult = GenerateAlf(unityVersion);
        if (!ulfResult.Success)
        {
            transaction.Error(ulfResult.Error);
            // Any failure to generate the request is reported as 1500, with the message from
            // GenerateAlf.
            return Task.FromResult(Result.Fail(1500, ulfResult.Error, transaction));
        }

        transaction.LicenseRequestStream = ulfResult.Value;
        return Task.FromResult(Result.Ok(transaction));
    }

    private async Task<ResultWithCode<UlfTransaction>> SetUlfRequestFromFile(UlfTransaction transaction)
    {
        var licenseFilePath = transaction.LicenseFilePath;
        // The existence check uses File directly rather than the injected file system. A missing
        // file gives 1404.
        if (!File.Exists(licenseFilePath))
        {
            return Result.Fail(1404, $"Ulf license file not found ({licenseFilePath})", transaction);
        }

        transaction.Debug($"Using license file ({licenseFilePath}) for ULF {transaction.Command:G} request");
        // The file is read and checked against the certificate store. Read and validation failures
        // both map to 1400.
        var licenseResult = await UlfLicensingUtilities.ReadUlfLicenseXml(licenseFilePath, m_CertificateStore);
        if (!licenseResult.Success)
        {
            transaction.Error(licenseResult.Error);
            return Result.Fail(1400, licenseResult.Error, transaction);
        }

        var license = licenseResult.Value;

        var validationResult = UlfLicensingUtilities.ValidateLicenseData(new UlfLicense(license), m_CertificateStore, m_ContextProvider, m_ContextValidator, m_RuntimeInfo);
        if (!validationResult.Success)
        {
            return Result.Fail(1400, validationResult.Error, transaction);
        }

        // When the context has no EnvironmentUser entry, an empty user name is written into the
        // system info.
        if (!m_ContextProvider.TryGetValue("EnvironmentUser", out string userName))
        {
            userName = string.Empty;
        }

        // Keeps the Unity version recorded in the license, falling back to the default version
        // only when it is absent.
        license.SetSystemInfo(m_ContextProvider, userName, license.License.ClientProvidedVersion?.Value ?? "2017.2.0");

        var requestStream = new MemoryStream();
        await license.Save(requestStream);
        // Rewinds after saving so SendLicenseData copies and sends the whole document.
        requestStream.Position = 0;

        transaction.LicenseRequestStream = requestStream;

        return Result.Ok(transaction);
    }

    /// <summary>
    /// Deletes the file at the transaction's path and reports 1500 if deletion throws. The message
    /// mentions a returned license even when called from the update flow.
    /// </summary>
    private static Task<ResultWithCode<UlfTransaction>> DeleteLicenseFile(UlfTransaction transaction)
    {
        var licenseFilePath = transaction.LicenseFilePath;
        transaction.Debug("Deleting license file " + licenseFilePath);

        try
        {
            File.Delete(licenseFilePath);
        }
        catch (Exception e)
        {
            transaction.Error("An error occured while deleting license " + licenseFilePath + ": " + e.Message, e);
            return Task.FromResult(Result.Fail(1500, "License was returned but could not be deleted (" + e.Message + ")", transaction));
        }

        return Task.FromResult(Result.Ok(transaction));
    }
        
    private async Task<ResultWithCode<UlfTransaction>> WriteLicenseFile(UlfTransaction transaction)
    {
        // Always writes to the default ULF path, which matches LicenseFilePath only when the
        // transaction was created without an explicit path.
        var licenseFileName = UnityPaths.UlfLicensePath;
        transaction.Debug($"Saving ULF license file from {transaction.Command:G} response");
        try
        {
            var licenseResult = UlfLicensingUtilities.ReadUlfLicenseXml(transaction.LicenseResponseStream, m_CertificateStore);
            if (!licenseResult.Success)
            {
                transaction.Error($"An error occured while validating ULF license from {transaction.Command:G}");
                return Result.Fail(1400, "An error occurred while reading response from the server: " + licenseResult.Error, transaction);
            }

            var license = licenseResult.Value;
            var ulfLicense = new UlfLicense(license);

            transaction.Debug("Inserting timestamps in ULF license file");
            // Timestamps are inserted before validation, so the validation step checks the license
            // with its timestamps in place.
            UlfLicensingUtilities.InsertTimestamps(license, m_CertificateStore, m_ContextProvider, m_RuntimeInfo);

            var validationResult = UlfLicensingUtilities.ValidateLicenseData(ulfLicense, m_CertificateStore, m_ContextProvider, m_ContextValidator, m_RuntimeInfo);
            if (!validationResult.Success)
            {
                return Result.Fail(1400, validationResult.Error, transaction);
            }

            // A failed permission result is turned into an exception so the retry policy can retry
            // it. After the last attempt the exception reaches the catch below and becomes 1500.
            m_EnsureUnityDirectoryPolicy.Execute(() =>
            {
                var result = m_PermissionService.EnsureFileAndFolderExistWithPermission(UnityPaths.UlfLicensePath);
                if (!result.Success)
                {
                    throw new Exception(result.Error);
                }
            });

            await m_UlfSaveRetryPolicy.ExecuteAsync(async () =>
            {
                // File.Create truncates the file on each attempt, so a retry replaces any partial
                // write from an earlier attempt.
                await using var licenseStream = File.Create(licenseFileName);
                await license.Save(licenseStream);
            });

        }
        catch (Exception ex)
        {
            transaction.Error($"An unexpected error occured while saving ULF license from {transaction.Command:G} response: {ex.Message}", ex);
            return Result.Fail(1500, "Cannot save ULF license file: Unexpected error. " + ex.Message, transaction);
        }

        return Result.Ok(transaction);
    }

    /// <summary>
    /// Checks a serial by running the first three activation steps against the server. No license
    /// is fetched and no file is written, and success returns code 200.
    /// </summary>
    public async Task<ResultWithCode> ValidateSerialNumber(string serial, string unityVersion = "2017.2.0")
    {
        var transaction = new UlfTransaction(m_Logger, LicenseCommand.Activate, serial);
		try
		{
			var result = await SetActivationRequestStream(transaction, unityVersion)
				.OnSuccess(SendLicenseData)
				.OnSuccess(StartUlfActivation);

			if (result.Success)
			{
				return ResultWithCode.Ok(200);
			}

			return ResultWithCode.Fail(result.Code, result.Error);
		}
		finally
		{
			if (transaction != null)
			{
				await transaction.DisposeAsync();
			}
		}
    }

    private ResultWithCode<string> GetTransactionResult(ResultWithCode<UlfTransaction> result)
    {
        if (!result.Success)
        {
            // Value can be null on failure, which is why TxId and Command use null-conditional
            // access.
            m_Logger.LogError("[{TxId}] An error occured while performing the ULF {Command:G} operation: {Error}", result.Value?.TxId, result.Value?.Command, result.Error);
            return Result.Fail<string>(result.Code, result.Error);
        }
            
        // Turns the command into the verb for the success message. A command outside these three
        // throws instead of returning.
        var command = result.Value.Command switch
        {
            LicenseCommand.Update => "updated",
            LicenseCommand.Return => "returned",
            LicenseCommand.Activate => "activated",
            _ => throw new ArgumentOutOfRangeException(nameof(result))
        };

        string successMessage = $"ULF license {command} successfully";
        result.Value.Info(successMessage);

        return Result.Ok(successMessage);
    }

    /// <summary>
    /// Static, so every instance of the service in the process shares one lock around the
    /// entitlement file.
    /// </summary>
    private static object s_EntitlementFileLock = new();

    /// <summary>
    /// Carries the state of one ULF operation across the chained steps. Every log line is prefixed
    /// with its TxId, so each operation can be followed in the logs.
    /// </summary>
    internal class UlfTransaction : IAsyncDisposable
    {
        private readonly ILogger m_Logger;

        public UlfTransaction(ILogger logger, LicenseCommand command, string serialNumber = null, string licenseFilePath = null)
        {
            m_Logger = logger;

            Command = command;
            SerialNumber = serialNumber?.Trim();
            // A null path falls back to the default ULF location used by the read, delete and
            // write steps.
            LicenseFilePath = licenseFilePath ?? UnityPaths.UlfLicensePath;
            // "N" formats the GUID as 32 hex digits without hyphens, and a new id is made for each
            // transaction.
            TxId = Guid.NewGuid().ToString("N");

            Info($"Starting Ulf transaction for {command:G} operation");
        }

        public string TxId { get; }
        public string RxId { get; set; }
        public LicenseCommand Command { get; }
        public string SerialNumber { get; }
        public string LicenseFilePath { get; }
        public Stream LicenseRequestStream { get; set; }
        public Stream LicenseResponseStream { get; set; }

        public void Debug(string message)
        {
            // Skips the logging call entirely when debug logging is disabled.
            if (m_Logger.IsEnabled(LogLevel.Debug))
            {
                m_Logger.LogDebug("[{TxId}] {Message}", TxId, message);
            }
        }

        public void Info(string message)
        {
            m_Logger.LogInformation("[{TxId}] {Message}", TxId, message);
        }

        public void Error(string message, Exception exception = null)
        {
            m_Logger.LogError(exception, "[{TxId}] {Message}", TxId, message);
        }

        /// <summary>
        /// Disposes only the streams currently assigned. A stream replaced earlier through a setter
        /// is not reached here.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (LicenseRequestStream != null)
            {
                await LicenseRequestStream.DisposeAsync();
            }

            if (LicenseResponseStream != null)
            {
                await LicenseResponseStream.DisposeAsync();
            }
        }
    }
}
