/*
 * Passes one entitlement audit call on to several IAuditService implementations, in array order.
 */
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Communication;
using Unity.Licensing.EntitlementContext;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Unity.Licensing.Client.Audit;

public class CompositeAuditService : IAuditService
{
    private readonly IAuditService[] m_Services;
    private readonly ILogger m_Logger;

    public CompositeAuditService(ILogger<CompositeAuditService> logger,
        params IAuditService[] services)
    {
        m_Services = services;
        m_Logger = logger;
    }

    public void AuditEntitlementRequest(IContextProvider context, IPipeContext pipeContext,
        string requestedEntitlement, bool isLicensedPackage, bool hasBeenGranted, string? entitlementGroupId)
    {
        foreach (var auditService in m_Services)
        {
            // Each call is isolated. An exception, such as KeyNotFoundException from the batched
            // service when identifiers are missing, is logged and the loop goes on to the next
            // service. One failing auditor does not stop the others.
            try
            {
                auditService.AuditEntitlementRequest(context, pipeContext, requestedEntitlement, isLicensedPackage,
                    hasBeenGranted, entitlementGroupId);
            }
            catch (System.Exception e)
            {
                m_Logger.LogError(e, "Exception caught while auditing entitlement");
            }
        }
    }
}
