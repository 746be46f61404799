using System;
using System.Collections.Generic;

namespace Unity.Licensing.EntitlementContext;

/// <summary>
/// Gives named context values (machine, system, user) that licences are bound to.
/// </summary>
public interface IContextProvider
{
    Guid ContextId { get; }

    IEnumerable<string> Keys { get; }

    bool TryGetValue(string key, out string value);
}
