/*
 * Turns an ALF generation request into a call to the manual activation service with the requested
 * file path and Unity version. On failure it answers 400 with the service's error text. On success
 * it answers 201 with "Success" and the path the service returned.
 */
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Services.LicenseActivation;
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client.Communication.Controllers
{
    internal class AlfGenerationController : Controller<AlfGenerationRequest>
    {
        private IManualLicenseActivationService m_ManualLicenseActivationService;

        public AlfGenerationController(IManualLicenseActivationService manualLicenseActivationService)
        {
            m_ManualLicenseActivationService = manualLicenseActivationService;
        }

        public override Response HandleRequest(AlfGenerationRequest request)
        {
            var result = m_ManualLicenseActivationService.ProcessAlfGenerationRequest(request.FilePath, request.UnityVersion);

            if (!result.Success)
            {
                return new AlfGenerationResponse{
                    ResponseCode = 400,
                    ResponseStatus = result.Error
                };
            }

            return new AlfGenerationResponse()
            {
                ResponseCode = 201,
                ResponseStatus = "Success",
                FilePath = result.Value
            };
        }
    }
}
