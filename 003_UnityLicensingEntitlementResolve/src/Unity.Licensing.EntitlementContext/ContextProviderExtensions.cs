using System.Collections.Generic;
using System.Linq;

namespace Unity.Licensing.EntitlementContext;

public static class ContextProviderExtensions
{
    /// <summary>
    /// Returns the value of <paramref name="key"/>; throws <see cref="KeyNotFoundException"/> when the context has no such key.
    /// </summary>
    public static string GetValue(this IContextProvider contextProvider, string key)
    {
        if (!contextProvider.TryGetValue(key, out var value))
        {
            throw new KeyNotFoundException($"The context has no value for key '{key}'");
        }

        return value;
    }

    public static string GetValueOrNull(this IContextProvider contextProvider, string key)
    {
        return contextProvider.TryGetValue(key, out var value) ? value : null;
    }

    /// <summary>
    /// All keys with their values, in the order the provider lists its keys.
    /// </summary>
    public static IDictionary<string, string> Dump(this IContextProvider contextProvider)
    {
        var dump = new Dictionary<string, string>();
        foreach (var key in contextProvider.Keys.ToList())
        {
            if (contextProvider.TryGetValue(key, out var value))
            {
                dump[key] = value;
            }
        }

        return dump;
    }

    /// <summary>
    /// Reads the provider's values once, on first use, and answers from that copy afterwards.
    /// </summary>
    public static IContextProvider WithCaching(this IContextProvider contextProvider)
    {
        return new CachingContextProvider(contextProvider);
    }
}
