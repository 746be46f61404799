using System.IO;
using System.Linq;
using Unity.Licensing.Platform;

namespace Unity.Licensing.EntitlementContext.LegacyLicense;

/// <summary>
/// Linux: 1 the machine id (<c>/etc/machine-id</c>, else <c>/var/lib/dbus/machine-id</c>), 2 and 5 the first MAC address.
/// The board serial is not used: only root can read it, so it would differ between users of one machine.
/// </summary>
public class LinuxLegacyMachineBindings : ILegacyMachineBindings
{
    private static readonly string[] k_MachineIdPaths = { "/etc/machine-id", "/var/lib/dbus/machine-id" };

    public string MachineBinding1 => k_MachineIdPaths.Where(File.Exists).Select(path => File.ReadAllText(path).Trim()).FirstOrDefault(id => id.Length != 0);
    public string MachineBinding2 => CommonUtils.GetMacAddresses().FirstOrDefault();
    public string MachineBinding4 => null;
    public string MachineBinding5 => CommonUtils.GetMacAddresses().FirstOrDefault();
}
