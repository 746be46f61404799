using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;

namespace Unity.Licensing.EntitlementResolver.Ulf;

/// <summary>
/// Resolves the entitlement group of the ULF licence, if there is one.
/// </summary>
[PublicAPI]
public class UlfLicenseResolver : IResolver
{
    private readonly IContextValidator m_ContextValidator;
    private readonly List<IEntitlementGroup> m_EntitlementGroups = new();

    public UlfLicenseResolver(UlfLicense license, IContextValidator contextValidator)
    {
        m_ContextValidator = contextValidator;
        if (license != null)
        {
            m_EntitlementGroups.Add(new UlfLicenseEntitlementGroup(license));
        }
    }

    public bool HasEntitlementGroups()
    {
        return m_EntitlementGroups.Count != 0;
    }

    public IEnumerable<IEntitlementGroup> GetAllEntitlementGroups()
    {
        return m_EntitlementGroups;
    }

    public IEnumerable<IEntitlementGroup> GetAllEntitlementGroupsValidInContext()
    {
        return m_EntitlementGroups.Where(group => m_ContextValidator.IsValidInContext(group));
    }
}
