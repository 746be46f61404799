/*
 * Pairs one client context with the entitlement audits recorded for it.
 */
namespace Unity.Licensing.Server.Shared.Contracts;

public class EntitlementAuditBatch
{
    public ClientContext ContextInfo { get; set; }

    public EntitlementAudit[] Audits { get; set; }
}
