/*
 * An audit service that discards every request. One shared instance is exposed through Instance,
 * and the private constructor blocks creating others.
 */
using Unity.Licensing.Client.Communication;
using Unity.Licensing.EntitlementContext;

namespace Unity.Licensing.Client.Audit;

public class NoopAuditService : IAuditService
{
    public static NoopAuditService Instance { get; } = new();
    
    NoopAuditService() { }

    public void AuditEntitlementRequest(IContextProvider context, IPipeContext pipeContext,
        string requestedEntitlement, bool isLicensedPackage, bool hasBeenGranted, string? entitlementGroupId)
    {
        //NO-OP
    }
}
