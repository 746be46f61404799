/*
 * Handles an update-license request by refreshing the requested license kinds (ULF file,
 * entitlements, floating), defaulting to all three when none are given. Each kind maps to an
 * update task, and the floating update runs against a resolver transaction opened for this
 * request. That transaction is executed only after every task has finished. A request for one kind
 * gets a response naming that kind, while several kinds are judged together. Individual failures
 * are logged after the transaction runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Ipc.Messages;
using Unity.Licensing.Platform.FileSystem;

namespace Unity.Licensing.Client.Communication.Controllers
{
    internal class UpdateLicenseController
        : Controller<UpdateLicenseRequest>
    {
        private readonly ILicensingOrchestrator m_Orchestrator;
        private readonly IPipeContext m_PipeContext;
        private readonly ILogger<UpdateLicenseController> m_Logger;
        private IEntitlementResolverProvider m_EntitlementResolverProvider;
        private IGenesisLicensingService m_GenesisLicensingService;

        public UpdateLicenseController(ILogger<UpdateLicenseController> logger, IPipeContext pipeContext, ILicensingOrchestrator orchestrator, IEntitlementResolverProvider entitlementResolverProvider, IGenesisLicensingService genesisLicensingService)
        {
            m_EntitlementResolverProvider = entitlementResolverProvider;
            m_GenesisLicensingService = genesisLicensingService;
            m_Logger = logger;
            m_Orchestrator = orchestrator;
            m_PipeContext = pipeContext;
        }

        public override Response HandleRequest(UpdateLicenseRequest request)
        {
            // A missing or empty list means every kind, and ToHashSet collapses duplicates, which
            // keeps the dictionary keys below unique.
            var licenseTypes = request.LicenseTypes != null && request.LicenseTypes.Any()
                ? request.LicenseTypes.ToHashSet()
                : new() { LicenseTypes.Ulf, LicenseTypes.Entitlements, LicenseTypes.Floating };
            // Floating is dropped only when floating licensing is disabled. For example, request
            // [Ulf, Floating] leaves {Ulf} and continues, while request [Floating] leaves an empty
            // set and returns UnsupportedMediaType.
            if (!m_Orchestrator.IsFloatingLicensingEnabled && licenseTypes.Remove(LicenseTypes.Floating))
            {
                m_Logger.LogDebug("Removed floating license from update request since floating licensing is not enabled");
                if (!licenseTypes.Any())
                {
                    return new UpdateLicenseResponse()
                    {
                        ResponseCode = StatusCodes.UnsupportedMediaType,
                        ResponseStatus = "Unable to update floating licenses because the floating licensing is not enabled",
                    };
                }
            }

            // The transaction is handed to the floating update and executed near the end, and the
            // using declaration disposes it when the method returns.
            using var transaction = m_EntitlementResolverProvider.BeginTransaction(updateResolverSource: Services.Helpers.UpdateResolverSource.UpdateLicenseOperation);

            // Keys are lower-cased enum names, so Ulf becomes "ulf" in messages and logs. Each
            // update method is invoked while the dictionary is built, so the work starts here
            // rather than when it is waited on.
            var tasks = licenseTypes.ToDictionary(
                licenseType => licenseType.ToString("G").ToLowerInvariant(),
                licenseType => licenseType switch
                {
                    LicenseTypes.Floating => UpdateFloatingLicenseFile(transaction),
                    LicenseTypes.Entitlements => UpdateEntitlementLicenseFile(),
                    LicenseTypes.Ulf => UpdateUlfLicenseFile(),
                    _ => Task.FromResult(Result.Fail<string>(StatusCodes.UnsupportedMediaType, "Unknown license type")),
                });

            UpdateLicenseResponse response = new()
            {
                ResponseCode = StatusCodes.OK,
                ResponseStatus = "Licenses updated.",
            };

            if (tasks.Count == 1)
            {
                var (licenseType, task) = tasks.First();
                // Blocks the request thread until the single update completes.
                var result = task.ConfigureAwait(false).GetAwaiter().GetResult();
                if (result.Success)
                {
                    response.ResponseStatus = $"{licenseType} license successfully updated.";
                }
                else
                {
                    response.ResponseCode = result.Code;
                    response.ResponseStatus = $"Unable to update {licenseType} license: {result.Error}";
                }
            }
            else
            {
                // The combined result is checked with AnySuccess. If it fails, the response
                // becomes InternalServerError listing its errors. Otherwise the default OK status
                // stays.
                var results = Task.WhenAll(tasks.Values).ConfigureAwait(false).GetAwaiter().GetResult().AnySuccess("Unable to update any license file");

                if (!results.Success)
                {
                    response.ResponseCode = StatusCodes.InternalServerError;
                    response.ResponseStatus = $"Unable to update licenses. Errors: {string.Join(',', results.Errors)}";
                }
            }

            // Runs only after every task has completed, so the floating update that received the
            // transaction has finished first.
            Result transactionExecuteResult = transaction.Execute();

            foreach (var (licenseType, task) in tasks)
            {
                // Every task has completed by this point, so reading Result does not block.
                if (!task.Result.Success)
                {
                    m_Logger.LogError("{LicenseType} update failed. Details: {Error}", licenseType, task.Result.Error);
                }
            }

            // A failed transaction is only logged and does not change the response already built.
            if (!transactionExecuteResult.Success)
            {
                m_Logger.LogError("Unable to update licensing resolver. Details: {Error}", transactionExecuteResult.Error);
            }

            return response;
        }

        private Task<ResultWithCode<string>> UpdateFloatingLicenseFile(ITransaction transaction)
        {
            // Runs the orchestrator handshake synchronously and wraps its outcome in a completed
            // task. Success maps to OK with a fixed message, and failure maps to
            // InternalServerError.
            return Task.FromResult(m_Orchestrator.OnClientHandshakeSuccess(m_PipeContext, transaction).WithValue("Successfully updated floating license").WithCode(Client.StatusCodes.OK, Client.StatusCodes.InternalServerError));
        }

        private async Task<ResultWithCode<string>> UpdateEntitlementLicenseFile()
        {
            return await m_GenesisLicensingService.UpdateEntitlementLicenseFile();
        }

        private async Task<ResultWithCode<string>> UpdateUlfLicenseFile()
        {
            // With no ULF file there is nothing to refresh, so the update fails with code 1404
            // without calling the service.
            if (File.Exists(UnityPaths.UlfLicensePath))
            {
                return await m_GenesisLicensingService.UpdateUlfLicense();
            }
            else
            {
                return Result.Fail<string>(1404, "No ULF license found.");
            }
        }
    }
}
