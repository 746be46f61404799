/*
 * Combines any number of child resolvers into one, reporting groups if any child has them and
 * concatenating the children's group sequences in list order.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;

namespace Unity.Licensing.EntitlementResolver;

[PublicAPI]
public class CompositeResolver : IResolver
{
    public IList<IResolver> ChildResolvers { get; } = new List<IResolver>();

    public bool HasEntitlementGroups()
    {
        // False when there are no children; otherwise true as soon as one child reports groups.
        return ChildResolvers.Count != 0 && ChildResolvers.Any(r => r.HasEntitlementGroups());
    }

    public IEnumerable<IEntitlementGroup> GetAllEntitlementGroups()
    {
        // Deferred: children are read when the result is enumerated, so children added after this
        // call are still included.
        return ChildResolvers.SelectMany(r => r.GetAllEntitlementGroups());
    }

    public IEnumerable<IEntitlementGroup> GetAllEntitlementGroupsValidInContext()
    {
        return ChildResolvers.SelectMany(r => r.GetAllEntitlementGroupsValidInContext());
    }
}
