namespace Unity.Licensing.EntitlementContext.LegacyLicense;

/// <summary>
/// The machine bindings of legacy (ULF) licences on one platform; null where the platform has no such binding.
/// </summary>
public interface ILegacyMachineBindings
{
    string MachineBinding1 { get; }
    string MachineBinding2 { get; }
    string MachineBinding4 { get; }
    string MachineBinding5 { get; }
}
