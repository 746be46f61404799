/*
 * Exposes machine details through the ISystemInfo properties by forwarding each read to the
 * matching WindowsSystemInformation method, so nothing is cached and every access queries the
 * registry, WMI, the runtime or a native call again.
 */
namespace Unity.Licensing.Platform.SystemInfo
{
    public class WindowsSystemInfo : ISystemInfo
    {
        public string DeviceName => WindowsSystemInformation.GetDeviceName();
        public string DeviceModel => WindowsSystemInformation.GetDeviceModel();
        public int PhysicalMemoryMB => WindowsSystemInformation.GetPhysicalMemoryMB();
        public string SystemLanguageISO => WindowsSystemInformation.GetSystemLanguageISO();
        public int ProcessorCount => WindowsSystemInformation.GetProcessorCount();
        public string ProcessorType => WindowsSystemInformation.GetProcessorType();
        public string OperatingSystem => WindowsSystemInformation.GetOperatingSystem();
        public int OperatingSystemNumeric => WindowsSystemInformation.GetOperatingSystemNumeric();
    }
}
