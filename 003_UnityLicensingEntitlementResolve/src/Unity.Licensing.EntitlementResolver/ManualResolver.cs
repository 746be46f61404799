/*
 * Holds a list of entitlement groups filled by callers and filters it through the context
 * validator on request.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;

namespace Unity.Licensing.EntitlementResolver;

/// <summary>
/// An <see cref="IResolver"/> that allows for ad-hoc construction of a list of <see cref="IEntitlementGroup"/>s it will validate against <see cref="IContextValidator"/>.
/// </summary>
[PublicAPI]
public class ManualResolver : IResolver
{
    private readonly IContextValidator m_ContextValidator;
    private readonly IList<IEntitlementGroup> m_EntitlementGroups = new List<IEntitlementGroup>();

    public ManualResolver(IContextValidator contextValidator)
    {
        m_ContextValidator = contextValidator;
    }

    /// <summary>
    /// Duplicates are kept, and nothing is validated when a group is added.
    /// </summary>
    public void AddEntitlementGroup(IEntitlementGroup entitlementGroup)
    {
        m_EntitlementGroups.Add(entitlementGroup);
    }

    public bool HasEntitlementGroups()
    {
        return m_EntitlementGroups.Count != 0;
    }

    public IEnumerable<IEntitlementGroup> GetAllEntitlementGroups()
    {
        // Returns the internal list itself, so later additions or clears show through.
        return m_EntitlementGroups;
    }

    public IEnumerable<IEntitlementGroup> GetAllEntitlementGroupsValidInContext()
    {
        // Lazy: validation runs, and logs, each time the result is enumerated, against the context
        // at that moment.
        return m_EntitlementGroups.Where(group => m_ContextValidator.IsValidInContext(group));
    }

    public void ClearEntitlementGroups()
    {
        m_EntitlementGroups.Clear();
    }
}
