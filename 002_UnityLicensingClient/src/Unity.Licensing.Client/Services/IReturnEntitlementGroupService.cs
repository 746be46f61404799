using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Client.Services;

/// <summary>
/// Returns entitlement groups to the licensing service.
/// </summary>
public interface IReturnEntitlementGroupService
{
    Task<AggregatedResultsWithCode<string>> ReturnEntitlementGroups(IList<string> entitlementGroupIds);
}
