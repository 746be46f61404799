/*
 * Checks a serial number through the licensing service and reports whether it is valid. A missing
 * serial, or one made only of white space, is refused with 400 and IsValid false, without calling
 * the service. Otherwise the service's status code is passed through, and IsValid follows the
 * service's Success flag.
 */
using System.Net;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client.Communication.Controllers
{
    class SerialValidationController : Controller<SerialNumberValidationRequest>
    {
        private readonly IGenesisLicensingService m_GenesisLicensingService;

        public SerialValidationController(IGenesisLicensingService genesisLicensingService)
        {
            m_GenesisLicensingService = genesisLicensingService;
        }

        /// <inheritdoc/>
        public override Response HandleRequest(SerialNumberValidationRequest request)
        {
            if (string.IsNullOrWhiteSpace(request.Serial))
            {
                var str = "Request parameter 'Serial' cannot be null or empty.";
                return new SerialNumberValidationResponse
                {
                    ResponseCode = (int)HttpStatusCode.BadRequest,
                    ResponseStatus = str,
                    IsValid = false
                };
            }

            // The async validation is waited on synchronously.
            var result = m_GenesisLicensingService.ValidateSerialNumber(request.Serial).ConfigureAwait(false).GetAwaiter().GetResult();
            var responseStatus = result.Success ? "Serial is valid." : result.Error;

            // ResponseCode comes from result.Code on success and failure alike, so the service
            // decides the code in both cases.
            return new SerialNumberValidationResponse
            {
                ResponseCode = result.Code,
                ResponseStatus = responseStatus,
                IsValid = result.Success,
            };
        }
    }
}
