namespace Unity.Licensing.EntitlementResolver.License.Xml.Schema;

/// <summary>
/// Kind of licence an entitlement group comes from. Aliases share one value.
/// </summary>
public enum LicenseType
{
    Client,
    ULF,
    Ulf = ULF,
    Assigned,
    Seat = Assigned,
    Floating,
    Borrow
}
