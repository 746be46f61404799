/*
 * Holds one audited entitlement request: the entitlement identifier, set once at construction,
 * plus its group, its outcome and a licensed-package flag.
 */
namespace Unity.Licensing.Client.Audit;

public class AuditItem
{
    public AuditItem(string entitlementIdentifier)
    {
        EntitlementIdentifier = entitlementIdentifier;
    }

    public string EntitlementIdentifier { get; }
    public string? EntitlementGroupIdentifier { get; set; }
    public bool Result { get; set; }
    public bool IsLicensedPackage { get; set; }
}
