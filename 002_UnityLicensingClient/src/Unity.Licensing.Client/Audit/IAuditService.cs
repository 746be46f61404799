using Unity.Licensing.Client.Communication;
using Unity.Licensing.EntitlementContext;

namespace Unity.Licensing.Client.Audit;

/// <summary>
/// Records the entitlement requests made by the clients.
/// </summary>
public interface IAuditService
{
    void AuditEntitlementRequest(IContextProvider context, IPipeContext pipeContext, string requestedEntitlement,
        bool isLicensedPackage, bool hasBeenGranted, string entitlementGroupId);
}
