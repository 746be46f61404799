/*
 * Handles the second version of the update-license request: it refreshes the requested license
 * kinds (all three by default) and reports one sub-status per kind instead of a single verdict.
 * Each kind maps to an update task, and the floating update runs against a resolver transaction
 * opened for the request. After waiting for all tasks, faulted ones become 1500 sub-statuses and
 * completed ones copy their own result code and error. The overall code stays MultiStatus. The
 * transaction is executed last, and a failure there is only logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Client.Services.Helpers;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Ipc;
using Unity.Licensing.Ipc.Messages;
using Unity.Licensing.Platform.FileSystem;

namespace Unity.Licensing.Client.Communication.Controllers
{
    internal class UpdateLicenseControllerV2
        : Controller<UpdateLicenseRequestV2>
    {
        private readonly ILicensingOrchestrator m_Orchestrator;
        private readonly IPipeContext m_PipeContext;
        private readonly ILogger<UpdateLicenseControllerV2> m_Logger;
        private IEntitlementResolverProvider m_EntitlementResolverProvider;
        private IGenesisLicensingService m_GenesisLicensingService;

        public UpdateLicenseControllerV2(ILogger<UpdateLicenseControllerV2> logger, IPipeContext pipeContext, ILicensingOrchestrator orchestrator, IEntitlementResolverProvider entitlementResolverProvider, IGenesisLicensingService genesisLicensingService)
        {
            m_EntitlementResolverProvider = entitlementResolverProvider;
            m_GenesisLicensingService = genesisLicensingService;
            m_Logger = logger;
            m_Orchestrator = orchestrator;
            m_PipeContext = pipeContext;
        }

        public override UpdateLicenseResponseV2 HandleRequest(UpdateLicenseRequestV2 request)
        {
            var licenseTypes = request.LicenseTypes != null && request.LicenseTypes.Any()
                ? request.LicenseTypes.ToHashSet()
                : new() { LicenseTypes.Ulf, LicenseTypes.Entitlements, LicenseTypes.Floating };

            // Only a request for floating alone is rejected up front, with 400. If floating is
            // disabled but requested alongside other kinds, it stays in the set, and its own
            // update reports UnsupportedMediaType in its sub-status.
            if (!m_Orchestrator.IsFloatingLicensingEnabled && licenseTypes.Count == 1 && licenseTypes.Single() == LicenseTypes.Floating)
            {
                return new UpdateLicenseResponseV2()
                {
                    ResponseCode = 400,
                    ResponseStatus = "Unable to update floating licenses because the floating licensing is not enabled",
                };
            }

            using var transaction = m_EntitlementResolverProvider.BeginTransaction(
                updateResolverSource: UpdateResolverSource.UpdateLicenseOperation);

            // Keys are lower-cased enum names used as sub-status ids, so Entitlements becomes
            // "entitlements". Each update method is invoked while the dictionary is built, so the
            // work starts here.
            var tasks = licenseTypes.ToDictionary(
                licenseType => licenseType.ToString("G").ToLowerInvariant(),
                licenseType => licenseType switch
                {
                    LicenseTypes.Floating => UpdateFloatingLicenseFile(transaction),
                    LicenseTypes.Entitlements => UpdateEntitlementLicenseFile(),
                    LicenseTypes.Ulf => UpdateUlfLicenseFile(),
                    _ => Task.FromResult(Result.Fail<string>(StatusCodes.UnsupportedMediaType, "Unknown license type")),
                });

            var subStatuses = new List<SubStatus>();

            // Results refers to the same list filled below, so entries added later appear in the
            // returned response. The code stays MultiStatus even when every update fails.
            UpdateLicenseResponseV2 response = new()
            {
                ResponseCode = StatusCodes.MultiStatus,
                ResponseStatus = "Licenses updated.",
                Results = subStatuses
            };

            try
            {
                var taskArray = tasks.Values.ToArray();
                // WaitAll throws when any task faults. The exception is logged and swallowed so
                // that each task's state can be examined individually below.
                Task.WaitAll(taskArray);
            }
            catch (Exception ex)
            {
                m_Logger.LogError("Update failed. Details: {Error}", ex.Message);
            }

            foreach (var (licenseType, task) in tasks)
            {
                // A faulted task has no Result to read, so it gets a fixed 1500 code and the
                // exception message.
                if (task.IsFaulted)
                {
                    m_Logger.LogError("An exception occured while performing update for {LicenseType} license. {Message}", licenseType, task.Exception?.Message);
                    subStatuses.Add(new SubStatus
                    {
                        StatusCode = 1500,
                        Message =  $"An exception occured while performing update for {licenseType} license. {task.Exception?.Message}",
                        Id = licenseType,
                    });
                }
                else
                {
                    if (!task.Result.Success)
                    {
                        m_Logger.LogError("{LicenseType} update failed. Details: {Error}", licenseType, task.Result.Error);
                    }
                    // A completed task, successful or not, reports its own code and error under
                    // its license-kind id.
                    subStatuses.Add(new SubStatus
                    {
                        StatusCode = task.Result.Code,
                        Message = task.Result.Error,
                        Id = licenseType,
                    });
                }

            }

            // Executed after every update has finished, so the floating update that used the
            // transaction is done first.
            Result transactionExecuteResult = transaction.Execute();

            if (!transactionExecuteResult.Success)
            {
                m_Logger.LogError("Unable to update licensing resolver. Details: {Error}", transactionExecuteResult.Error);
            }

            return response;
        }

        private Task<ResultWithCode<string>> UpdateFloatingLicenseFile(ITransaction transaction)
        {
            // Covers the case where floating is requested together with other kinds while it is
            // disabled.
            if (!m_Orchestrator.IsFloatingLicensingEnabled)
            {
                return Task.FromResult(Result.Fail<string>(StatusCodes.UnsupportedMediaType, "Unable to update floating licenses because the floating licensing is not enabled"));
            }

            // Exceptions from the synchronous handshake are turned into a faulted task. Otherwise
            // they would escape while the dictionary is being built and abort the whole request.
            try
            {
                return Task.FromResult(m_Orchestrator.OnClientHandshakeSuccess(m_PipeContext, transaction).WithValue("Successfully updated floating license").WithCode(Client.StatusCodes.OK, Client.StatusCodes.InternalServerError));

            }
            catch (Exception ex)
            {
                return Task.FromException<ResultWithCode<string>>(ex);
            }
        }

        private async Task<ResultWithCode<string>> UpdateEntitlementLicenseFile()
        {
            return await m_GenesisLicensingService.UpdateEntitlementLicenseFile();
        }

        private async Task<ResultWithCode<string>> UpdateUlfLicenseFile()
        {
            if (File.Exists(UnityPaths.UlfLicensePath))
            {
                return await m_GenesisLicensingService.UpdateUlfLicense();
            }
            else
            {
                // A missing ULF file yields code 1404 without calling the service.
                return Result.Fail<string>(1404, "No ULF license found.");
            }
        }
    }
}
