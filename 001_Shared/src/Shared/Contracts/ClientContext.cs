using System;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Unity.Licensing.Server.Shared.Contracts;

/// <summary>
/// Represents a context object containing license server arguments passed in via the client.
/// </summary>
/// <remarks>
/// The ServerEntitlementContext is useful for specifying extra bits of client information
/// to be passed into the server. The contents of the entitlement context
/// must appropriately match the rules that are setup on the server, or the
/// server fetch and lease control features will not work as expected.
/// </remarks>
public class ClientContext
{
    /// <summary>
    /// The entitlement context expected in every client request to the server.
    /// </summary>
    public IDictionary<string, string> EntitlementContext { get; set; }

    /// <summary>
    /// A key used by the server to resolve a user identifier from the context.
    /// </summary>
    public string UserIdentifierKey { get; set; }

    /// <summary>
    /// A key used by the server to resolve a machine or device identifier from the context.
    /// </summary>
    public string MachineIdentifierKey { get; set; }

    [JsonIgnore]
    public string UserIdentifier => IsValid ? EntitlementContext[UserIdentifierKey] : null;

    [JsonIgnore]
    public string MachineIdentifier => IsValid ? EntitlementContext[MachineIdentifierKey] : null;

    public ClientContext() { }

    /// <summary>
    /// Creates a new client context with a single user identifier and machine identifier.
    /// </summary>
    /// <param name="userIdentifierKey">A key used by the server to resolve a user identifier from the context.</param>
    /// <param name="userIdentifierValue">A user's email, hash, guid, or something else unique to a user.</param>
    /// <param name="machineIdentifierKey">A key used by the server to resolve a machine identifier from the context.</param>
    /// <param name="machineIdentifierValue">A machine's mac address, hash, guid, serial number, or something else
    /// unique to a machine.</param>
    public ClientContext(string userIdentifierKey, string userIdentifierValue,
        string machineIdentifierKey, string machineIdentifierValue)
    {
        UserIdentifierKey = userIdentifierKey;
        MachineIdentifierKey = machineIdentifierKey;
        EntitlementContext = new Dictionary<string, string>
        {
            { userIdentifierKey, userIdentifierValue },
            { machineIdentifierKey, machineIdentifierValue }
        };
    }

    /// <summary>
    /// Creates a new client context using the supplied collection of key values.
    /// </summary>
    /// <param name="userIdentifierKey">A key used by the server to resolve a user identifier from the context.</param>
    /// <param name="machineIdentifierKey">A key used by the server to resolve a machine or device identifier
    /// from the context.</param>
    /// <param name="keyValues">A collection of key values.</param>
    public ClientContext(string userIdentifierKey, string machineIdentifierKey, IDictionary<string, string> keyValues)
    {
        UserIdentifierKey = userIdentifierKey;
        MachineIdentifierKey = machineIdentifierKey;
        EntitlementContext = new Dictionary<string, string>(keyValues);
    }

    /// <summary>
    /// Whether or not this client context is valid.
    /// </summary>
    /// <remarks>
    /// With 1.10.0 of the API, server clients are now required to pass in a client context. This context will be
    /// used by the server to identify the users and machines that are acquiring and releasing licenses. With these
    /// calls being mandatory for server, but not mandatory for local, there are two places that store the entitlement
    /// context for local usage. EntitlementOptions.ClientContext is the main option for 1.10.0 and is used for
    /// all applications as well as server processes. ServerEntitlementOptions.OverrideClientContext still exists
    /// for legacy backwards compatibility, and can be used to set the entitlement context for ONLY server processes.
    ///
    /// The rules are as follows:
    /// - The client is local: If ClientContext is not null, we use it, otherwise we throw an error. If OverrideClientContext
    /// is not null, we explicitly use it even if the ClientContext is not empty.
    /// - The client is a server:
    ///  * If OverrideClientContext is valid, we use it.
    ///  * If ClientContext is valid, we use it.
    ///  * Otherwise we throw an error on client context, since it is not valid, and we have fallen back to the
    /// options on purpose, and it is explicitly not valid.
    ///
    /// Both clients are gated behind the IEntitlementClientContext interface so we pretty easily understand where
    /// the context is coming from. Checking this property is an easy way to make sure that the context is valid.
    /// </remarks>
    [JsonIgnore]
    public bool IsValid =>
        EntitlementContext != null
        && EntitlementContext.Count > 0
        && !string.IsNullOrWhiteSpace(UserIdentifierKey)
        && !string.IsNullOrWhiteSpace(MachineIdentifierKey)
        && string.Compare(UserIdentifierKey, MachineIdentifierKey, StringComparison.OrdinalIgnoreCase) != 0
        && EntitlementContext.TryGetValue(UserIdentifierKey, out var userId)
        && !string.IsNullOrWhiteSpace(userId)
        && EntitlementContext.TryGetValue(MachineIdentifierKey, out var machineId)
        && !string.IsNullOrWhiteSpace(machineId);

    /// <summary>
    /// Stringifies the client context.
    /// </summary>
    /// <remarks>
    /// Returning a string that can be stored in a log or debugging label, to more easily
    /// understand what the client context looked like at the time of calling.
    /// </remarks>
    /// <returns>Returns a string that contains a list of keys and values.</returns>
    public override string ToString()
        => $"[{string.Join(", ", EntitlementContext?.Select(kv => $"{kv.Key}={kv.Value}") ?? Array.Empty<string>())}]";
}
