using System;
using System.Collections.Generic;

namespace Unity.Licensing.EntitlementContext;

/// <summary>
/// Keeps the values of a slow provider after their first read. Made by <see cref="ContextProviderExtensions.WithCaching"/>.
/// </summary>
internal sealed class CachingContextProvider : IContextProvider
{
    private readonly Lazy<IDictionary<string, string>> m_Values;

    public CachingContextProvider(IContextProvider contextProvider)
    {
        ContextId = contextProvider.ContextId;
        m_Values = new Lazy<IDictionary<string, string>>(contextProvider.Dump);
    }

    public Guid ContextId { get; }

    public IEnumerable<string> Keys => m_Values.Value.Keys;

    public bool TryGetValue(string key, out string value)
    {
        return m_Values.Value.TryGetValue(key, out value);
    }
}
