namespace Unity.Licensing.EntitlementResolver.License;

/// <summary>
/// An entry of a licence that withdraws an entitlement group given by an earlier licence.
/// </summary>
public class Revocation
{
    public Revocation(string entitlementGroupId)
    {
        EntitlementGroupId = entitlementGroupId;
    }

    public string EntitlementGroupId { get; }
}
