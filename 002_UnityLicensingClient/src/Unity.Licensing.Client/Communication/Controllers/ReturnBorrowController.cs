/*
 * Returns a borrowed license identified by its lease token and then either acquires a floating
 * license or refreshes the resolver. The lease token is checked first. Next the orchestrator is
 * asked to return the borrow, and its error text picks the status code if it refuses. After a
 * successful return, IsFloatingFallbackRequired chooses between calling EnsureLicense (201 on
 * success) and updating the resolver (200 on success). Either follow-up step can fail with a 500,
 * even though the lease has already been returned.
 */
using System.Net;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client.Communication.Controllers
{
    class ReturnBorrowController : Controller<ReturnBorrowRequest>
    {
        private readonly ILicensingOrchestrator m_Orchestrator;
        private readonly IPipeContext m_PipeContext;
        private readonly ILogger<ReturnBorrowController> m_Logger;

        public ReturnBorrowController(ILogger<ReturnBorrowController> logger, IPipeContext pipeContext, ILicensingOrchestrator orchestrator)
        {
            m_Orchestrator = orchestrator;
            m_PipeContext = pipeContext;
            m_Logger = logger;
        }

        public override Response HandleRequest(ReturnBorrowRequest request)
        {
            // An empty token or one made only of white space is refused with 400 before the
            // orchestrator is called.
            if (string.IsNullOrWhiteSpace(request.LeaseToken))
            {
                var str = "Request parameter 'LeaseToken' cannot be null or white space.";
                m_Logger.LogWarning(str);
                return new ReturnBorrowResponse
                {
                    ResponseCode = (int)HttpStatusCode.BadRequest,
                    ResponseStatus = str
                };
            }

            if (!m_Orchestrator.TryReturnBorrowLicense(request.LeaseToken, out var returnErrorMessage))
            {
                m_Logger.LogInformation(
                    "Did not return borrow license with token '{LeaseToken}' for session '{SessionId}'. Details: {ReturnErrorMessage}",
                    request.LeaseToken, m_PipeContext.SessionId, returnErrorMessage);
                var response = new ReturnBorrowResponse
                {
                    ResponseStatus = returnErrorMessage,
                };
                // The status code depends on an exact match with the orchestrator's message text.
                // "Lease token not found." maps to 404, "Lease token is not for a borrow type."
                // maps to 409, and any other text, including a reworded version of these two, maps
                // to 502.
                switch (returnErrorMessage)
                {
                    case "Lease token not found.":
                        response.ResponseCode = (int)HttpStatusCode.NotFound;
                        break;
                    case "Lease token is not for a borrow type.":
                        response.ResponseCode = (int)HttpStatusCode.Conflict;
                        break;
                    default:
                        response.ResponseCode = (int)HttpStatusCode.BadGateway;
                        break;
                }
                return response;
            }

            // In the fallback branch TryUpdateResolver is not called here, and the result of
            // EnsureLicense alone decides the response.
            if (request.IsFloatingFallbackRequired)
            {
                // The async EnsureLicense is waited on synchronously, so the request thread blocks
                // until it finishes.
                var ensureLicenseResult = m_Orchestrator.EnsureLicense().ConfigureAwait(false).GetAwaiter().GetResult();
                if (!ensureLicenseResult.Success)
                {
                    m_Logger.LogError("Floating fallback failed after returning a borrow license. Details: {ensureLicenseResult.Error}",
                        ensureLicenseResult.Error);
                    return new ReturnBorrowResponse
                    {
                        ResponseCode = (int) HttpStatusCode.InternalServerError,
                        ResponseStatus = $"Unable to fall back to a floating license. Error: {ensureLicenseResult.Error}"
                    };
                }

                return new ReturnBorrowResponse
                {
                    ResponseCode = (int)HttpStatusCode.Created,
                    ResponseStatus = "Borrow lease returned and floating lease acquired",
                };
            }

            // Without a fallback, the resolver is updated straight away so the state that follows
            // the returned borrow is picked up. Null is passed as the first argument.
            if (!m_Orchestrator.TryUpdateResolver(null, out var resolverError))
            {
                m_Logger.LogError("Could not update licensing resolver. Details: {ResolverErrorMessage}", resolverError);
                return new ReturnBorrowResponse
                {
                    ResponseCode = (int)HttpStatusCode.InternalServerError,
                    ResponseStatus = $"Borrow lease returned. Unable to update license. Error: {resolverError}"
                };
            }

            return new ReturnBorrowResponse
            {
                ResponseCode = (int)HttpStatusCode.OK,
                ResponseStatus = "Borrow lease returned",
            };
        }
    }
}
