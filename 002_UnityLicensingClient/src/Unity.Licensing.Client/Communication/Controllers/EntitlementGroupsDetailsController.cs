/*
 * Answers an IPC request for entitlement group details: it first runs a resolver update
 * transaction with a 2000 ms wait, then reads every entitlement group from the provider and maps
 * each one to an IPC DTO. HandleRequest drives this flow. The static FromEntitlementGroups,
 * FromEntitlementGroup and FromValidationErrorEnum methods convert the group list, a single group
 * and a validation error, so they can be used without a controller instance. A failed update is
 * only logged, and the request still returns the groups the provider currently holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Ipc;
using Unity.Licensing.Ipc.Messages;
using EntitlementGroupsDetailsResponse = Unity.Licensing.Ipc.Messages.EntitlementGroupsDetailsResponse;
using EntitlementGroupsDetailsRequest = Unity.Licensing.Ipc.Messages.EntitlementGroupsDetailsRequest;
using IEntitlementResolverProvider = Unity.Licensing.Client.Services.IEntitlementResolverProvider;
using Unity.Licensing.Client.Services;
using Unity.Licensing.EntitlementResolver;
using ClientInfrastructure = Unity.Licensing.Infrastructure;
using Unity.Licensing.Client.Services.Helpers;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Infrastructure.Enums;

namespace Unity.Licensing.Client.Communication.Controllers
{
    internal class EntitlementGroupsDetailsController : Controller<EntitlementGroupsDetailsRequest>
    {
        /// <summary>
        /// Passed as timeInMs to BeginTransaction. It bounds how long the update step waits for its
        /// transaction, here 2000 ms.
        /// </summary>
        private const int k_WaitForTransactionTimeoutMs = 2000;

        private readonly ILogger<EntitlementGroupsDetailsController> m_Logger;
        private readonly IEntitlementResolverProvider m_EntitlementResolverProvider;

        public EntitlementGroupsDetailsController(ILogger<EntitlementGroupsDetailsController> logger, IEntitlementResolverProvider entitlementResolverProvider)
        {
            m_EntitlementResolverProvider = entitlementResolverProvider;
            m_Logger = logger;
        }

        public override Response HandleRequest(EntitlementGroupsDetailsRequest request)
        {
            // The transaction is disposed at the end of this block, so the groups are read only
            // after the update step has finished.
            using (var transaction = m_EntitlementResolverProvider.BeginTransaction(
                       null, null, UpdateResolverSource.Unknown, timeInMs: k_WaitForTransactionTimeoutMs))
            {
                var result = transaction.Execute();
                // A failed update does not fail the request: the warning is logged and the handler
                // continues with the resolver state it already has.
                if (!result.Success)
                {
                    m_Logger.LogWarning("Could not update resolver before processing EntitlementGroupDetails request. Details: {updateResolverResult.Error}", result.Error);
                }

                transaction.Execute();
            }

            var groups = m_EntitlementResolverProvider.GetAllEntitlementGroupsDetails();

            var response = FromEntitlementGroups(groups.ToList());

            return response;
        }

        public static EntitlementGroupsDetailsResponse FromEntitlementGroups(IEnumerable<IEntitlementGroup> entitlementGroups)
        {
            // Each group becomes one DTO. ResponseCode is 200 here, and the status text counts the
            // input groups, so three groups give "Success, found: 3 groups".
            var entitlementGroupsDetailsDto = entitlementGroups?.Select(x => FromEntitlementGroup(x)).ToList();
            return new EntitlementGroupsDetailsResponse
            {
                EntitlementGroupsDetails = entitlementGroupsDetailsDto,
                ResponseCode = 200,
                ResponseStatus = $"Success, found: {entitlementGroups.Count()} groups",
            };
        }

        public static EntitlementGroupsDetailsResponse.EntitlementGroupDetailIpcDto FromEntitlementGroup(IEntitlementGroup group)
        {
            var dto = new EntitlementGroupsDetailsResponse.EntitlementGroupDetailIpcDto
            {
                ProductName = group.ProductName,
                ProductType = group.GetProductType(),
                EntitlementGroupId = group.Identifier,
                EntitlementGroupIdHash = group.IdentifierHash,
                StartDate = group.ValidFrom?.ToIso() ?? string.Empty,
                ExpirationDate = group.ValidTo?.ToIso() ?? string.Empty,
                UpdateDate = group.UpdateDate?.ToIso() ?? string.Empty,
                SubscriptionEndDate = group.SubscriptionEndDate?.ToIso() ?? string.Empty,
                Status = group.GetStatus(),
                ValidationErrors = group.ValidationErrors.Select(FromValidationErrorEnum).ToList(),
                LicenseFilePath = group.Path,
                LicenseType = group.LicenseType?.ToString()
            };
            return dto;
        }

        public static EntitlementGroupsDetailsResponse.EntitlementGroupDetailIpcDto.ValidationErrorIpcDto FromValidationErrorEnum(EntitlementGroupError error)
        {
            return new EntitlementGroupsDetailsResponse.EntitlementGroupDetailIpcDto.ValidationErrorIpcDto
            {
                Code = error.ToString(),
                Message = error.GetDescription()
            };
        }
    }
}
