/*
 * Works like the V1 controller: it returns the requested entitlement groups through the return
 * service and waits for the result synchronously. The difference is how the results are reported.
 * Each per-group outcome is turned into a SubStatus by FromResultWithCode. The response code is
 * always 207 MultiStatus, and an overall failure only swaps the status text for the service's
 * error and logs it.
 */
using System.Linq;
using System.Net;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Ipc;
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client.Communication.Controllers
{
    class ReturnEntitlementGroupControllerV2 : Controller<ReturnEntitlementGroupRequestV2>
    {
        #region Fields
        private IReturnEntitlementGroupService m_ReturnEntitlementGroupService;
        private readonly ILogger<ReturnEntitlementGroupControllerV2> m_Logger;
        private readonly IEntitlementResolverProvider m_EntitlementResolverProvider;
        #endregion

        public ReturnEntitlementGroupControllerV2(IReturnEntitlementGroupService returnEntitlementGroupService, ILogger<ReturnEntitlementGroupControllerV2> logger, IEntitlementResolverProvider entitlementResolverProvider)
        {
            m_ReturnEntitlementGroupService = returnEntitlementGroupService;
            m_Logger = logger;
            m_EntitlementResolverProvider = entitlementResolverProvider;
        }

        /// <inheritdoc/>
        public override Response HandleRequest(ReturnEntitlementGroupRequestV2 request)
        {
            var results = m_ReturnEntitlementGroupService.ReturnEntitlementGroups(request.EntitlementGroupIds.ToList()).ConfigureAwait(false).GetAwaiter().GetResult();

            var response = new ReturnEntitlementGroupResponseV2
            {
                ResponseCode = (int)HttpStatusCode.MultiStatus,
                ResponseStatus = "Success",
                Results = FromResultWithCode(results.ResultsWithCode).ToList()
            };

            // Even when the whole batch fails, the per-group SubStatus list built above stays in
            // the response, so callers still see each group's outcome.
            if (results is not { Success: true })
            {
                m_Logger.LogError(results.Error);
                response.ResponseStatus = results.Error;
            }

            return response;
        }

        /// <summary>
        /// Copies the fields one to one: Error becomes Message, Code becomes StatusCode and Value
        /// becomes Id. For example, a result with Value "g1", Code 404 and Error "not found" gives
        /// a SubStatus with Id "g1", StatusCode 404 and Message "not found". Select is lazy, and
        /// the ToList call above runs it once.
        /// </summary>
        static System.Collections.Generic.IEnumerable<SubStatus> FromResultWithCode(System.Collections.Generic.IEnumerable<ResultWithCode<string>> returns)
        {
            return returns.Select(x => new SubStatus
            {
                Message = x.Error,
                StatusCode = x.Code,
                Id = x.Value
            });
        }
    }
    
}
