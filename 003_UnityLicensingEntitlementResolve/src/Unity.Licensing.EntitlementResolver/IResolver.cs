using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;

namespace Unity.Licensing.EntitlementResolver;

/// <summary>
/// Gives the <see cref="IEntitlementGroup"/>s known from one or more licence sources.
/// </summary>
[PublicAPI]
public interface IResolver
{
    bool HasEntitlementGroups();

    IEnumerable<IEntitlementGroup> GetAllEntitlementGroups();

    IEnumerable<IEntitlementGroup> GetAllEntitlementGroupsValidInContext();

    public IEnumerable<string> GetAllEntitlementGroupIds()
    {
        return GetAllEntitlementGroups().Select(group => group.Identifier);
    }
}
