/*
 * Copies the platform's legacy machine bindings into a dictionary once, when constructed, and
 * answers every read from it. A missing bindings object and any failure while reading a binding
 * both surface as ContextProviderException.
 */
using System;
using System.Collections.Generic;

namespace Unity.Licensing.EntitlementContext.LegacyLicense;

/// <summary>
/// Gives the legacy machine bindings as keys <c>Legacy.MachineBinding1</c>, <c>2</c>, <c>4</c> and <c>5</c> (those the platform has).
/// </summary>
public class LegacyMachineBindingsContextProvider : IContextProvider
{
    private readonly Dictionary<string, string> m_Values = new();

    public LegacyMachineBindingsContextProvider(ILegacyMachineBindings machineBindings)
    {
        if (machineBindings == null)
        {
            throw new ContextProviderException("Legacy machine bindings are not supported on this platform");
        }

        try
        {
            Add("Legacy.MachineBinding1", machineBindings.MachineBinding1);
            Add("Legacy.MachineBinding2", machineBindings.MachineBinding2);
            Add("Legacy.MachineBinding4", machineBindings.MachineBinding4);
            Add("Legacy.MachineBinding5", machineBindings.MachineBinding5);
        }
        catch (Exception e) when (e is not ContextProviderException)
        {
            // The failing getter's exception is kept as the inner exception. No provider exists
            // afterwards, so partly added bindings are never seen.
            throw new ContextProviderException("Unable to read the legacy machine bindings: " + e.Message, e);
        }
    }

    public Guid ContextId { get; } = Guid.NewGuid();

    public IEnumerable<string> Keys => m_Values.Keys;

    public bool TryGetValue(string key, out string value)
    {
        return m_Values.TryGetValue(key, out value);
    }

    private void Add(string key, string value)
    {
        // A null binding leaves its key out, e.g. MachineBinding4 on Linux and macOS, whose
        // getters always return null.
        if (value != null)
        {
            m_Values[key] = value;
        }
    }
}
