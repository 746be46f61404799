/*
 * Lists the machine facts an implementer supplies: device names, memory in megabytes, language,
 * processors, and the operating system as text and number.
 */
namespace Unity.Licensing.Platform.SystemInfo
{
    public interface ISystemInfo
    {
        string DeviceName { get; }
        string DeviceModel { get; }
        int PhysicalMemoryMB { get; }
        string SystemLanguageISO { get; }
        int ProcessorCount { get; }
        string ProcessorType { get; }
        string OperatingSystem { get; }
        int OperatingSystemNumeric { get; }
    }
}
