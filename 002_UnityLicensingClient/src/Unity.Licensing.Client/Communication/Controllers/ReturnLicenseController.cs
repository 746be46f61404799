/*
 * Ends the license session tied to the calling pipe's SessionId through the orchestrator. Whatever
 * happens, including an exception, the resolver is updated afterwards and the response is built in
 * UpdateLicensesAndCreateResponse. A destroyed session gives 200, and a refusal or an exception
 * gives 502. A resolver update that fails changes either code to 500 and adds the resolver error
 * to the status text.
 */
using System;
using System.Net;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client.Communication.Controllers
{
    class ReturnLicenseController : Controller<ReturnLicenseRequest>
    {
        private readonly ILicensingOrchestrator m_Orchestrator;
        private readonly IPipeContext m_PipeContext;
        private readonly ILogger<ReturnLicenseController> m_Logger;

        public ReturnLicenseController(ILogger<ReturnLicenseController> logger, IPipeContext pipeContext, ILicensingOrchestrator orchestrator)
        {
            m_Orchestrator = orchestrator;
            m_PipeContext = pipeContext;
            m_Logger = logger;
        }

        public override Response HandleRequest(ReturnLicenseRequest request)
        {
            try
            {
                // A false result is not an exception. It leads to a 502 response with the message
                // below.
                if (!m_Orchestrator.TryReturnLicense(m_PipeContext.SessionId))
                {
                    var errorMessage =
                        $"Did not return license for sessionId: {m_PipeContext.SessionId}. Other Editor(s) may be using the current license.";
                    m_Logger.LogInformation(errorMessage);
                    return UpdateLicensesAndCreateResponse(false, errorMessage);
                }
                //normally, we wouldn't have to update resolver after a license is returned, but in the case where
                //it's a borrow license that we are returning, we need to update resolver to fall back to other available licenses. 
                //(e.g. floating/assigned)
                return UpdateLicensesAndCreateResponse(true);
            }
            catch (Exception e)
            {
                var errorMessage =
                    $"Exception caught while trying to destroy license session: {m_PipeContext.LicenseSessionId}. Details: {e.Message}";
                m_Logger.LogError(e, errorMessage);
                return UpdateLicensesAndCreateResponse(false, errorMessage);
            }
        }

        /// <summary>
        /// Picks the starting code and text from sessionDestroyed, then lets a resolver failure
        /// override the code. For example, a destroyed session followed by a resolver error X gives
        /// 500 with the text "License session destroyed. Unable to update license. Error: X". If
        /// the text starts out null, += on null leaves it as " Unable to update license. Error: X",
        /// with a leading space.
        /// </summary>
        private ReturnLicenseResponse UpdateLicensesAndCreateResponse(
            bool sessionDestroyed = false, string errorMessage = null)
        {
            var statusCode = sessionDestroyed ? HttpStatusCode.OK : HttpStatusCode.BadGateway;
            var status = sessionDestroyed ? "License session destroyed." : errorMessage;

            // The resolver is updated on every path, success or failure, so any change the return
            // attempt made is picked up.
            if (!m_Orchestrator.TryUpdateResolver(null, out var resolverError))
            {
                m_Logger.LogError("Could not update licensing resolver. Details: {ResolverErrorMessage}", resolverError);
                statusCode = HttpStatusCode.InternalServerError;
                status += $" Unable to update license. Error: {resolverError}";
            }

            return new ReturnLicenseResponse
            {
                ResponseCode = (int)statusCode,
                ResponseStatus = status
            };
        }
    }
}
