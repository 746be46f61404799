using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using Microsoft.Extensions.Logging;

namespace Unity.Licensing.EntitlementResolver.License;

/// <summary>
/// Resolves the entitlement groups of entitlement licence files. A group named by a <see cref="Revocation"/> of any of the
/// licences is dropped; a group whose required context does not match this machine is kept aside, marked
/// <see cref="EntitlementGroupError.BindingFailed"/>, in <see cref="FilteredOutEntitlementGroups"/>.
/// </summary>
[PublicAPI]
public class UnityLicenseResolver : IResolver
{
    private readonly List<IEntitlementGroup> m_EntitlementGroups = new();
    private readonly List<IEntitlementGroup> m_FilteredOutEntitlementGroups = new();

    public UnityLicenseResolver(ILogger<UnityLicenseResolver> logger, IEnumerable<UnityLicense> licenses, IContextValidator contextValidator)
    {
        var licenseList = licenses.ToList();
        var revokedIds = licenseList
            .Where(license => license.Revocations != null)
            .SelectMany(license => license.Revocations)
            .Select(revocation => revocation.EntitlementGroupId)
            .ToHashSet();

        foreach (var group in licenseList.SelectMany(license => license.EntitlementGroups))
        {
            if (revokedIds.Contains(group.Identifier))
            {
                logger.LogInformation("Entitlement group {EntitlementGroupId} of {LicenseFile} is revoked", group.Identifier, group.Path);
                continue;
            }

            if (!contextValidator.IsValidInContext(group))
            {
                logger.LogWarning("Entitlement group {EntitlementGroupId} of {LicenseFile} is not bound to this context", group.Identifier, group.Path);
                group.ValidationErrors.Add(EntitlementGroupError.BindingFailed);
                m_FilteredOutEntitlementGroups.Add(group);
                continue;
            }

            m_EntitlementGroups.Add(group);
        }
    }

    public IEnumerable<IEntitlementGroup> FilteredOutEntitlementGroups => m_FilteredOutEntitlementGroups;

    public bool HasEntitlementGroups()
    {
        return m_EntitlementGroups.Count != 0;
    }

    public IEnumerable<IEntitlementGroup> GetAllEntitlementGroups()
    {
        return m_EntitlementGroups;
    }

    /// <summary>
    /// The groups were checked against the context when the resolver was built.
    /// </summary>
    public IEnumerable<IEntitlementGroup> GetAllEntitlementGroupsValidInContext()
    {
        return m_EntitlementGroups;
    }
}
