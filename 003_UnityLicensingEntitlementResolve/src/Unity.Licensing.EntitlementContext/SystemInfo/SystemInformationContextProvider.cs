/*
 * Fills a dictionary with this machine's system information when constructed, picking the source
 * from IRuntimeInfo: WindowsSystemInfo on Windows, OSXSystemInformation on macOS and
 * LinuxSystemInformation on any other platform. All three pass the same eight values through Add,
 * which turns the numbers into text. The first MAC address is added afterwards on every platform.
 * Any exception during construction becomes a ContextProviderException, so a provider either holds
 * its values or is not made.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Unity.Licensing.Platform;
using Unity.Licensing.Platform.SystemInfo;

namespace Unity.Licensing.EntitlementContext.SystemInfo;

/// <summary>
/// Gives the system information of this machine: keys DeviceName, DeviceModel, SystemLanguageISO, OperatingSystem,
/// OperatingSystemNumeric, ProcessorType, ProcessorCount, PhysicalMemoryMB and FirstPhysicalAddress (first MAC address).
/// The values are read once, when the provider is made.
/// </summary>
public class SystemInformationContextProvider : IContextProvider
{
    private readonly Dictionary<string, string> m_Values = new();

    public SystemInformationContextProvider(IRuntimeInfo runtimeInfo)
    {
        try
        {
            // Windows is checked before macOS, and a runtime that is neither takes the Linux
            // branch.
            if (runtimeInfo.IsWindows)
            {
                ISystemInfo systemInfo = new WindowsSystemInfo();
                Add(systemInfo.DeviceName, systemInfo.DeviceModel, systemInfo.SystemLanguageISO, systemInfo.OperatingSystem,
                    systemInfo.OperatingSystemNumeric, systemInfo.ProcessorType, systemInfo.ProcessorCount, systemInfo.PhysicalMemoryMB);
            }
            else if (runtimeInfo.IsOSX)
            {
                Add(OSXSystemInformation.GetDeviceName(), OSXSystemInformation.GetDeviceModel(), OSXSystemInformation.GetSystemLanguageISO(),
                    OSXSystemInformation.GetOperatingSystem(), OSXSystemInformation.GetOperatingSystemNumeric(), OSXSystemInformation.GetProcessorType(),
                    OSXSystemInformation.GetProcessorCount(), OSXSystemInformation.GetPhysicalMemoryMB());
            }
            else
            {
                Add(LinuxSystemInformation.GetDeviceName(), LinuxSystemInformation.GetDeviceModel(), LinuxSystemInformation.GetSystemLanguageISO(),
                    LinuxSystemInformation.GetOperatingSystem(), LinuxSystemInformation.GetOperatingSystemNumeric(), LinuxSystemInformation.GetProcessorType(),
                    LinuxSystemInformation.GetProcessorCount(), LinuxSystemInformation.GetPhysicalMemoryMB());
            }

            // FirstPhysicalAddress is left out, rather than stored as null, when no MAC address is
            // found.
            var firstPhysicalAddress = CommonUtils.GetMacAddresses().FirstOrDefault();
            if (firstPhysicalAddress != null)
            {
                m_Values["FirstPhysicalAddress"] = firstPhysicalAddress;
            }
        }
        catch (Exception e)
        {
            throw new ContextProviderException("Unable to read the system information: " + e.Message, e);
        }
    }

    public Guid ContextId { get; } = Guid.NewGuid();

    public IEnumerable<string> Keys => m_Values.Keys;

    public bool TryGetValue(string key, out string value)
    {
        return m_Values.TryGetValue(key, out value);
    }

    /// <summary>
    /// Add overwrites keys and is called once per construction. Numbers use the invariant culture
    /// so their text doesn't depend on the machine's settings. For instance, a Linux kernel 6.1.0
    /// gives OperatingSystemNumeric 6*10000 + 1*100 + 0 = 60100, stored as "60100".
    /// </summary>
    private void Add(string deviceName, string deviceModel, string systemLanguageIso, string operatingSystem,
        int operatingSystemNumeric, string processorType, int processorCount, int physicalMemoryMB)
    {
        // String values are stored as given. A null from the platform still lists its key, and
        // TryGetValue then returns true with null.
        m_Values["DeviceName"] = deviceName;
        m_Values["DeviceModel"] = deviceModel;
        m_Values["SystemLanguageISO"] = systemLanguageIso;
        m_Values["OperatingSystem"] = operatingSystem;
        m_Values["OperatingSystemNumeric"] = operatingSystemNumeric.ToString(CultureInfo.InvariantCulture);
        m_Values["ProcessorType"] = processorType;
        m_Values["ProcessorCount"] = processorCount.ToString(CultureInfo.InvariantCulture);
        m_Values["PhysicalMemoryMB"] = physicalMemoryMB.ToString(CultureInfo.InvariantCulture);
    }
}
