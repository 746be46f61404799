using System.Text;
using Unity.Licensing.Platform.SystemInfo;

namespace Unity.Licensing.EntitlementContext.LegacyLicense;

/// <summary>
/// Windows: 1 the Windows product id, 2 the boot drive serial number, 4 the BIOS identifier, 5 the first MAC address.
/// </summary>
public class WindowsLegacyMachineBindings : ILegacyMachineBindings
{
    public string MachineBinding1 => WindowsSystemInformation.CurrentOsVersionString;
    public string MachineBinding2 => WindowsSystemInformation.BootDriveSerialNumber;
    public string MachineBinding4 => WindowsSystemInformation.BIOSIdentifier;
    public string MachineBinding5 => WindowsSystemInformation.MacAddress;

    /// <summary>
    /// Swaps each pair of characters of a drive serial ("ABCD" gives "BADC"), as Windows reports some serials
    /// byte-swapped; a last odd character stays. Surrounding blanks are trimmed.
    /// </summary>
    public static string FlipAndCodeBytes(string uncoded)
    {
        var flipped = new StringBuilder(uncoded.Length);
        for (var i = 0; i + 1 < uncoded.Length; i += 2)
        {
            flipped.Append(uncoded[i + 1]).Append(uncoded[i]);
        }

        if (uncoded.Length % 2 == 1)
        {
            flipped.Append(uncoded[^1]);
        }

        return flipped.ToString().Trim();
    }
}
