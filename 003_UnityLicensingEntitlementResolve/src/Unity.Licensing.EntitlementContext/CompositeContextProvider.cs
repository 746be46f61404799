using System;
using System.Collections.Generic;
using System.Linq;

namespace Unity.Licensing.EntitlementContext;

/// <summary>
/// Joins the values of its <see cref="ChildProviders"/>. When two children give the same key, the earlier child wins,
/// so the system information and machine bindings that ContextProviderFactory adds first are never overridden by user providers.
/// </summary>
public class CompositeContextProvider : IContextProvider
{
    public Guid ContextId { get; } = Guid.NewGuid();

    public IList<IContextProvider> ChildProviders { get; } = new List<IContextProvider>();

    public IEnumerable<string> Keys => ChildProviders.SelectMany(provider => provider.Keys).Distinct();

    public bool TryGetValue(string key, out string value)
    {
        foreach (var provider in ChildProviders)
        {
            if (provider.TryGetValue(key, out value))
            {
                return true;
            }
        }

        value = null;
        return false;
    }
}
