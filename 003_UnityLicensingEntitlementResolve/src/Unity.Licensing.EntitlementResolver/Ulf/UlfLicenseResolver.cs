using JetBrains.Annotations;

namespace Unity.Licensing.EntitlementResolver.Ulf;

/// <summary>
/// Resolves the entitlement group of the ULF licence, if there is one.
/// </summary>
[PublicAPI]
public class UlfLicenseResolver : ManualResolver
{
    public UlfLicenseResolver(UlfLicense license, IContextValidator contextValidator)
        : base(contextValidator)
    {
        if (license != null)
        {
            AddEntitlementGroup(new UlfLicenseEntitlementGroup(license));
        }
    }
}
