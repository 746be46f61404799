using Unity.Licensing.Platform.SystemInfo;

namespace Unity.Licensing.EntitlementContext.LegacyLicense;

/// <summary>
/// macOS: 1 the hardware UUID, 2 the serial number (may be empty), 5 the first MAC address.
/// </summary>
public class OSXLegacyMachineBindings : ILegacyMachineBindings
{
    public string MachineBinding1 => OSXSystemInformation.DeviceUniqueIdentifier;
    public string MachineBinding2 => OSXSystemInformation.DeviceSerialNumber;
    public string MachineBinding4 => null;
    public string MachineBinding5 => OSXSystemInformation.MacAddress;
}
