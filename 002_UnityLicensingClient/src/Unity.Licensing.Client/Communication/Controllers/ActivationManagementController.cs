/*
 * Handles an IPC activation management request. It turns the request's activate and deactivate
 * parts into seat selections, sends both to the Genesis licensing service in one call, and copies
 * the service's per-seat results into an IPC response. A resolver transaction is opened before the
 * service call and stays open through the entitlement license file refresh. That refresh is what
 * decides whether the transaction is executed, and the `using` declaration disposes it when the
 * handler returns. Both service calls block on their tasks, so the handler runs synchronously.
 */
using Unity.Licensing.Client.Services;
using Unity.Licensing.Client.Services.Helpers;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.Genesis.Models;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client.Communication.Controllers
{
    internal class ActivationManagementController : Controller<Ipc.Messages.ActivationManagementRequest>
    {
        private readonly IGenesisLicensingService m_GenesisLicensingService;
        private readonly IEntitlementResolverProvider m_ResolverProvider;
        /// <summary>
        /// Read only for IsLicenseServiceEnabled, which decides whether the caller's
        /// IncludePersonal flag is honoured.
        /// </summary>
        private readonly LicensingServiceConfiguration m_LicensingConfiguration;

        public ActivationManagementController(IGenesisLicensingService genesisLicensingService,
            IEntitlementResolverProvider resolverProvider,
            LicensingServiceConfiguration licensingConfiguration)
        {
            m_GenesisLicensingService = genesisLicensingService;
            m_ResolverProvider = resolverProvider;
            m_LicensingConfiguration = licensingConfiguration;
        }

        public override Response HandleRequest(Ipc.Messages.ActivationManagementRequest request)
        {
            // activate part of the request
            var activateRequest = SeatSelection.FromSeats(Array.Empty<string>());
            // A null Activate leaves an empty seat list, so the combined request activates
            // nothing.
            if (request.Activate != null)
            {
                // All takes precedence over Ids. If All is false and Ids is null, null is passed
                // to FromSeats.
                activateRequest = request.Activate.All ? SeatSelection.AllSeats() : SeatSelection.FromSeats(request.Activate.Ids?.ToArray());

                // Explicit selection of personal seats should be only possible if License Service is not enabled,
                // otherwise it will be ignored
                if (m_LicensingConfiguration.IsLicenseServiceEnabled)
                {
                    activateRequest.IncludePersonal = false;
                }
                else
                {
                    activateRequest.IncludePersonal = request.Activate.IncludePersonal;
                }
            }

            // deactivate part of the request
            var deactivateRequest = SeatSelection.FromSeats(Array.Empty<string>());
            // Same handling as the activate part: a null Deactivate yields an empty selection, and
            // All overrides Ids.
            if (request.Deactivate != null)
            {
                deactivateRequest = request.Deactivate.All ? SeatSelection.AllSeats() : SeatSelection.FromSeats(request.Deactivate.Ids?.ToArray());

                // Explicit selection of personal seats should be only possible if License Service is not enabled,
                // otherwise it will be ignored
                if (m_LicensingConfiguration.IsLicenseServiceEnabled)
                {
                    deactivateRequest.IncludePersonal = false;
                }
                else
                {
                    deactivateRequest.IncludePersonal = request.Deactivate.IncludePersonal;
                }
            }

            var activationManagementRequest = new Genesis.Models.ActivationManagementRequest
            {
                Activate = activateRequest,
                Deactivate = deactivateRequest
            };

            using ITransaction transaction = m_ResolverProvider.BeginTransaction(null, null, UpdateResolverSource.UpdateLicenseOperation);
            // GetAwaiter().GetResult() blocks the calling thread until the service answers.
            // ConfigureAwait(false) means the continuation does not need the captured context.
            ResultWithCode<Genesis.Models.ActivationManagementResponse> updateActivationResponse = m_GenesisLicensingService
                .UpdateActivations(activationManagementRequest)
                .ConfigureAwait(false).GetAwaiter().GetResult();

            // Here we transform response from the service in response from IPC. This way if the model in api will change, we have
            // easy time in adapting the changes in IPC without breaking the IPC. IPC remains the same as seen by customers.
            List<Ipc.Messages.SeatManagementResult> ipcResults = updateActivationResponse.Success
                ? updateActivationResponse.Value.Results
                    .Select(seatManagementResult => new Ipc.Messages.SeatManagementResult
                    {
                        Message = seatManagementResult.Message,
                        SeatId = seatManagementResult.SeatId,
                        StatusCode = seatManagementResult.StatusCode
                    }).ToList()
                : new List<Ipc.Messages.SeatManagementResult>();

            // On failure Results is an empty list and ResponseStatus holds the service error.
            // ResponseCode is copied through in both cases.
            var activationManagementResponse = new Ipc.Messages.ActivationManagementResponse
            {
                Results = ipcResults,
                ResponseStatus = updateActivationResponse.Success ? "Successfully processed activation management call" : updateActivationResponse.Error,
                ResponseCode = updateActivationResponse.Code
            };

            // Runs whether or not UpdateActivations succeeded. Its outcome does not change the
            // response already built.
            UpdateEntitlementLicenseFile(transaction);

            return activationManagementResponse;
        }

        /// <summary>
        /// Refreshes the entitlement license file and executes the caller's transaction only if the
        /// refresh is accepted.
        /// </summary>
        private void UpdateEntitlementLicenseFile(ITransaction transaction)
        {
            var updateLicenseResult = m_GenesisLicensingService.UpdateEntitlementLicenseFile()
                .ConfigureAwait(false).GetAwaiter().GetResult();
            // Success or code 404005 both lead to Execute. Any other result leaves the transaction
            // unexecuted until HandleRequest disposes it.
            if (updateLicenseResult.Success || updateLicenseResult.Code == 404005)
            {
                transaction.Execute();
            }
        }
    }
}
