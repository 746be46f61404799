/*
 * Returns entitlement groups by splitting the requested ids into seat-type groups and all others.
 * Seat groups are deactivated together through one Genesis activation update followed by a license
 * file refresh. Other groups are returned one by one according to their license type. The outcomes
 * are merged, and the resolver transaction runs only when the merged result succeeds.
 */
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.EntitlementResolver.License.Xml.Schema;
using Unity.Licensing.Genesis.Models;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.License;

namespace Unity.Licensing.Client.Services;

public class ReturnEntitlementGroupService : IReturnEntitlementGroupService
{
    private readonly ILogger<ReturnEntitlementGroupService> m_Logger;
    private readonly IGenesisLicensingService m_GenesisLicensingService;
    private readonly IEntitlementResolverProvider m_EntitlementResolverProvider;

    /// <summary>
    /// 1501 marks license types whose return is unsupported; 1404 marks unknown groups and unknown
    /// types; 404005 is the file-update code that is tolerated after deactivation.
    /// </summary>
    private const int k_UnknownLicenseTypeErrorCode = 1501;
    private const int k_UnknownEntitlementGroupErrorCode = 1404;
    private const int k_MachineContextIsNotRegisteredErrorCode = 404005;

    public ReturnEntitlementGroupService(ILogger<ReturnEntitlementGroupService> logger, IGenesisLicensingService genesisLicensingService, 
        IEntitlementResolverProvider entitlementResolverProvider)
    {
        m_Logger = logger;
        m_GenesisLicensingService = genesisLicensingService;
        m_EntitlementResolverProvider = entitlementResolverProvider;
    }
    
    public async Task<AggregatedResultsWithCode<string>> ReturnEntitlementGroups(IList<string> entitlementGroupIds)
    {
        var allResolvedEntitlementGroups = m_EntitlementResolverProvider.Resolver.GetAllEntitlementGroups().ToList();
        var assignedGroupIds = GetAssignedEntitlementGroupIds(entitlementGroupIds, allResolvedEntitlementGroups);
        // Except and Intersect both drop duplicates, so ids ["a","b","a"] with "a" a seat group
        // give assigned ["a"] and unassigned ["b"].
        var unassignedGroupIds = entitlementGroupIds.Except(assignedGroupIds);

        // The transaction is taken before any return call and is disposed when the method ends,
        // whichever way it ends.
        using var transaction = m_EntitlementResolverProvider.BeginTransaction(null, null, Helpers.UpdateResolverSource.ReturnLicenseOperation, 0);
        
        // Non-seat groups are returned concurrently, each producing one result.
        var returnEntitlementGroups = await Task.WhenAll(unassignedGroupIds.Select(x => ReturnEntitlementGroup(x, allResolvedEntitlementGroups)));
        
        var result = (await ReturnAssignedLicenses(assignedGroupIds))
            .Concat(returnEntitlementGroups)
            .AnySuccessWithCode("Couldn't return any entitlementGroup [" + string.Join(',', entitlementGroupIds) + "]");
        
        if (result.Success)
        {
            // The resolver update runs only after a successful return; its failure is added as an
            // extra result rather than replacing the earlier ones.
            var updateResult = transaction.Execute();
            if (!updateResult.Success)
            {
                var errorMessage = $"Failed to update resolver. Details: {updateResult.Error}";
                result.Results.Add(Result.Fail<string>(errorMessage));
            }
        }

        return result;
    }

    private async Task<ResultWithCode<string>> ReturnEntitlementGroup(string entitlementGroupId, IList<IEntitlementGroup> allResolvedEntitlementGroups)
    {
        // An id that matches no resolved group fails with 1404 without contacting Genesis.
        if (allResolvedEntitlementGroups.All(x => !x.IdentifierEquals(entitlementGroupId)))
        {
            return Result.Fail<string>(k_UnknownEntitlementGroupErrorCode, "Entitlement group is unknown", entitlementGroupId);
        }
        var group = allResolvedEntitlementGroups.First(x => x.IdentifierEquals(entitlementGroupId));

        // Only ULF groups are sent to Genesis; seat groups are expected to be routed through
        // ReturnAssignedLicenses, and reaching the Seat branch throws.
        var returnResult = group.LicenseType switch
        {
            LicenseType.Ulf => await ReturnUlfLicense(),
            LicenseType.Floating => Result.Fail<string>(k_UnknownLicenseTypeErrorCode, "Floating license return is not supported", entitlementGroupId),
            LicenseType.Borrow => Result.Fail<string>(k_UnknownLicenseTypeErrorCode, "Borrow license return is not supported", entitlementGroupId),
            LicenseType.Seat => throw new ArgumentException("Assigned license can not be returned from this method"),
            _ => Result.Fail<string>(k_UnknownEntitlementGroupErrorCode, "License type is unknown", entitlementGroupId)
        };

        // A success is reported with the resolved group's identifier and the service's code; a
        // failure keeps the requested id.
        return returnResult.Success 
            ? Result.Ok(group.Identifier, returnResult.Code) 
            : Result.Fail<string>(returnResult.Code, returnResult.Error, entitlementGroupId);
    }

    /// <summary>
    /// The call takes no group id, so the result concerns the ULF license as a whole.
    /// </summary>
    private async Task<ResultWithCode<string>> ReturnUlfLicense() => await m_GenesisLicensingService.ReturnUlfLicense();

    private async Task<IEnumerable<ResultWithCode<string>>> ReturnAssignedLicenses(IEnumerable<string> entitlementGroupIds)
    {
        // No ids means no remote calls at all.
        if (!entitlementGroupIds.Any())
        {
            return Array.Empty<ResultWithCode<string>>();
        }

        var seats = SeatSelection.FromSeats(entitlementGroupIds.ToArray());
        var deactivationRequest = new ActivationManagementRequest { Deactivate = seats };
        var deactivationResults = await m_GenesisLicensingService.UpdateActivations(deactivationRequest);
        // The file update runs even if deactivation failed, before either result is inspected.
        var updateFileResults = await m_GenesisLicensingService.UpdateEntitlementLicenseFile();
        
        if (!deactivationResults.Success)
        {
            // When the whole request fails, every requested id gets the same failure code and
            // message.
            return entitlementGroupIds.Select(id => 
                Result.Fail<string>(deactivationResults.Code, "Seat deactivation failed with error: " + deactivationResults.Error, id));
        }

        // Per seat: a deactivated seat succeeds unless the file update failed with a code other
        // than 404005; for example, seat X deactivated with file update failing on 404005 gives
        // Ok(X, status code).
        return deactivationResults.Value.Results.Select(deactivationResult => deactivationResult.IsSuccessStatusCode 
            ? !updateFileResults.Success && updateFileResults.Code != k_MachineContextIsNotRegisteredErrorCode   // When Genesis has just assigned activation the authority coordinator follower may not have had time to react on change
                                                                                                                 // of activation which will result in 'not found' error.
                ? Result.Fail<string>(updateFileResults.Code, "File update failed with error: " + updateFileResults.Error, deactivationResult.SeatId) 
                : Result.Ok<string>(deactivationResult.SeatId, deactivationResult.StatusCode)
            : Result.Fail<string>(deactivationResult.StatusCode, "Seat deactivation failed with error: " + deactivationResult.Message, deactivationResult.SeatId));
    }
    
    /// <summary>
    /// Picks the requested ids that match a seat-type group by plain string equality on Identifier.
    /// </summary>
    private static IEnumerable<string> GetAssignedEntitlementGroupIds(IEnumerable<string> entitlementGroupIds, IEnumerable<IEntitlementGroup> resolvedGroups)
    {
        var entitlementGroups = resolvedGroups
            .Where(x => x.LicenseType == LicenseType.Seat)
            .Select(x => x.Identifier);
        return entitlementGroupIds.Intersect(entitlementGroups);
    }
}
