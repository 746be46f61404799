/*
 * Activates a ULF license for a serial through the licensing service, inside an
 * entitlement-resolver transaction. The transaction is opened before activation, and Execute is
 * called only when activation succeeds, so the resolver is refreshed after the new license is in
 * place. A failed Execute turns the response into a 500. Otherwise the service's own status code
 * is passed through. The response carries the service's value text on success and its error text
 * on failure.
 */
using System.Net;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Client.Services.Helpers;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client.Communication.Controllers
{
    class ULFActivationController : Controller<ULFActivationRequest>
    {
        private readonly ILogger<ULFActivationController> m_Logger;
        private readonly IGenesisLicensingService m_GenesisLicensingService;
        private readonly IEntitlementResolverProvider m_EntitlementResolverProvider;

        public ULFActivationController(ILogger<ULFActivationController> logger, IGenesisLicensingService genesisLicensingService, IEntitlementResolverProvider entitlementResolverProvider)
        {
            m_GenesisLicensingService = genesisLicensingService;
            m_EntitlementResolverProvider = entitlementResolverProvider;
            m_Logger = logger;
        }

        /// <inheritdoc/>
        public override Response HandleRequest(ULFActivationRequest request)
        {
            // The using declaration disposes the transaction when the method returns. A failed
            // activation therefore disposes it without Execute ever being called.
            using var transaction = m_EntitlementResolverProvider.BeginTransaction(
                null, null, UpdateResolverSource.Unknown);

            // The async activation is waited on synchronously.
            var activationResult = m_GenesisLicensingService.ActivateUlfLicense(request.Serial).ConfigureAwait(false).GetAwaiter().GetResult();

            if (activationResult.Success)
            {
                var updateResolverResult = transaction.Execute();
                if (!updateResolverResult.Success)
                {
                    var str = "Activation was successful, but could not update licensing resolver. Details: " +
                              updateResolverResult.Error;
                    m_Logger.LogError(str);
                    return new ULFActivationResponse()
                    {
                        ResponseCode = (int)HttpStatusCode.InternalServerError,
                        ResponseStatus = str,
                    };
                }

                // The service's result Value is used as the success status text.
                return new ULFActivationResponse()
                {
                    ResponseCode = activationResult.Code,
                    ResponseStatus = activationResult.Value,
                };
            }

            return new ULFActivationResponse()
            {
                ResponseCode = activationResult.Code,
                ResponseStatus = activationResult.Error,
            };
        }
    }
}
