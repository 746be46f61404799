/*
 * Answers a manual license activation request by passing it to the activation service and turning
 * the service's result into a response, then logging the outcome. On success the response is 201
 * with the generated file path and a fixed success message. On failure it is 400 with the
 * service's error text and an empty path.
 */
using System.Net;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Services.LicenseActivation;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Ipc;
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client.Communication.Controllers
{
    class ManualLicenseActivationController : Controller<ManualLicenseActivationRequest>
    {
        private readonly ILogger<ManualLicenseActivationController> m_Logger;
        private const string k_StrFileGeneratedSuccessfully = "License activation file is generated successfully.";
        private readonly IManualLicenseActivationService m_ManualLicenseActivationService;

        public ManualLicenseActivationController(ILogger<ManualLicenseActivationController> logger,
            IManualLicenseActivationService licenseActivationService)
        {
            m_ManualLicenseActivationService = licenseActivationService;
            m_Logger = logger;
        }

        /// <inheritdoc/>
        public override Response HandleRequest(ManualLicenseActivationRequest request)
        {
            // A missing service is reported by throwing an ApiException carrying 500, not by
            // returning a response object.
            if (m_ManualLicenseActivationService == null)
            {
                throw new ApiException( (int)HttpStatusCode.InternalServerError,
                    $"{nameof(m_ManualLicenseActivationService)} cannot be null.");
            }

            Result<string> result = m_ManualLicenseActivationService.ProcessEntitlementActivationRequest(request);

            // The same Success flag drives all three fields, so FilePath is only filled in when
            // the status is 201.
            var response = new ManualLicenseActivationResponse()
            {
                FilePath = result.Success ? result.Value : string.Empty,
                ResponseCode = result.Success ? (int)HttpStatusCode.Created : (int)HttpStatusCode.BadRequest,
                ResponseStatus = result.Success ? k_StrFileGeneratedSuccessfully : result.Error
            };

            m_Logger.LogInformation("Finished handling manual license activation request: filePath=\"{response.FilePath}\", " +
                                    "responseCode:{response.ResponseCode}, responseStatus=\"{response.ResponseStatus}\"",
                response.FilePath, response.ResponseCode, response.ResponseStatus);

            return response;
        }
    }
}
