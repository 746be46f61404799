/*
 * Reads Environment.UserName once, in the constructor, and answers every later read from a
 * dictionary.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace Unity.Licensing.EntitlementContext;

/// <summary>
/// Gives the user name of the process: key <c>EnvironmentUser</c>.
/// </summary>
public class EnvironmentContextProvider : IContextProvider
{
    private const string k_EnvironmentUserKey = "EnvironmentUser";

    private readonly Dictionary<string, string> m_Values = new();

    public EnvironmentContextProvider(ILogger<EnvironmentContextProvider> logger)
    {
        var userName = Environment.UserName;
        // A null or empty name is only logged, so building the provider never fails for this
        // reason. The provider then has no keys and TryGetValue returns false.
        if (string.IsNullOrEmpty(userName))
        {
            logger.LogWarning("Unable to read the user name of the environment");
            return;
        }

        m_Values[k_EnvironmentUserKey] = userName;
    }

    public Guid ContextId { get; } = Guid.NewGuid();

    public IEnumerable<string> Keys => m_Values.Keys;

    public bool TryGetValue(string key, out string value)
    {
        return m_Values.TryGetValue(key, out value);
    }
}
