/*
 * Returns the requested entitlement groups through the return service and reports the outcome for
 * each group. The service's results are converted with ReturnEntitlementGroupResult.ToIpcResult.
 * The response code is always 207 MultiStatus. A failure of the whole batch only replaces the
 * status text "Success" with the service's error, and the per-group outcomes stay in the result
 * list.
 */
using System;
using System.Linq;
using System.Net;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client.Communication.Controllers
{
    class ReturnEntitlementGroupController : Controller<ReturnEntitlementGroupRequest>
    {
        #region Fields

        private IReturnEntitlementGroupService m_ReturnEntitlementGroupService;
        private readonly ILogger<ReturnEntitlementGroupController> m_Logger;
        private readonly IEntitlementResolverProvider m_EntitlementResolverProvider;

        #endregion

        public ReturnEntitlementGroupController(IReturnEntitlementGroupService returnEntitlementGroupService, ILogger<ReturnEntitlementGroupController> logger, IEntitlementResolverProvider entitlementResolverProvider)
        {
            m_ReturnEntitlementGroupService = returnEntitlementGroupService;
            m_Logger = logger;
            m_EntitlementResolverProvider = entitlementResolverProvider;
        }

        /// <inheritdoc/>
        [Obsolete("This method is obsolete. Call HandleRequest in ReturnEntitlementGroupControllerV2 instead." , false)]
        public override Response HandleRequest(ReturnEntitlementGroupRequest request)
        {
            // EntitlementGroupIds must not be null, because ToList throws ArgumentNullException on
            // a null sequence. The async call is waited on synchronously.
            var results = m_ReturnEntitlementGroupService.ReturnEntitlementGroups(request.EntitlementGroupIds.ToList()).ConfigureAwait(false).GetAwaiter().GetResult();

            var response = new ReturnEntitlementGroupResponse
            {
                ResponseCode = (int)HttpStatusCode.MultiStatus,
                ResponseStatus = "Success",
                ReturnEntitlementGroupResults = ReturnEntitlementGroupResult.ToIpcResult(results.ResultsWithCode).ToList()
            };

            // The property pattern matches when Success is false. ResponseCode stays 207 in that
            // case as well.
            if (results is not { Success: true })
            {
                m_Logger.LogError(results.Error);
                response.ResponseStatus = results.Error;
            }

            return response;
        }

    }
}
