using System;
using System.Linq;

namespace Unity.Licensing.EntitlementResolver.License;

public static class ResolverExtensions
{
    /// <summary>
    /// True when an entitlement of the resolver's groups is <paramref name="entitlementId"/> or lies below it (<c>id.*</c>), ignoring case.
    /// Other identifiers are package entitlements.
    /// </summary>
    public static bool IsProductEntitlement(this IResolver resolver, string entitlementId)
    {
        if (resolver == null || string.IsNullOrEmpty(entitlementId))
        {
            return false;
        }

        return resolver.GetAllEntitlementGroups()
            .SelectMany(group => group.Entitlements)
            .Any(entitlement => entitlement.Identifier != null &&
                (entitlement.Identifier.Equals(entitlementId, StringComparison.OrdinalIgnoreCase) ||
                 entitlement.Identifier.StartsWith(entitlementId + ".", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// True when at least one entitlement group is valid in this context and at this time.
    /// </summary>
    public static bool IsCurrentlyActive(this IResolver resolver)
    {
        if (resolver == null)
        {
            return false;
        }

        var now = DateTime.UtcNow;
        return resolver.GetAllEntitlementGroupsValidInContext().Any(group => group.IsValidAt(now));
    }
}
