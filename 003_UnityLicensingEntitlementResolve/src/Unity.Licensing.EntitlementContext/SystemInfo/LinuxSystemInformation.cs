using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Unity.Licensing.EntitlementContext.SystemInfo;

/// <summary>
/// System information of a Linux machine, read from /proc, /sys and /etc/os-release.
/// </summary>
internal static class LinuxSystemInformation
{
    public static string GetDeviceName()
    {
        return Environment.MachineName;
    }

    /// <summary>
    /// DMI product name, else the device-tree model (Arm boards), else the processor architecture.
    /// </summary>
    public static string GetDeviceModel()
    {
        return ReadFirstLine("/sys/class/dmi/id/product_name")
               ?? ReadFirstLine("/proc/device-tree/model")?.TrimEnd('\0')
               ?? RuntimeInformation.OSArchitecture.ToString();
    }

    /// <summary>
    /// The culture name of the locale; "en" for the C/POSIX locale, which has no culture of its own.
    /// </summary>
    public static string GetSystemLanguageISO()
    {
        var name = CultureInfo.InstalledUICulture.Name;
        return name.Length == 0 ? "en" : name;
    }

    /// <summary>
    /// PRETTY_NAME of /etc/os-release with the kernel version, e.g. "Debian GNU/Linux 12 (bookworm) (6.1.0) 64bit".
    /// </summary>
    public static string GetOperatingSystem()
    {
        var prettyName = ReadKeyValue("/etc/os-release", "PRETTY_NAME", '=')?.Trim('"') ?? "Linux";
        var arch = Environment.Is64BitOperatingSystem ? " 64bit" : "";
        return $"{prettyName} ({Environment.OSVersion.Version.ToString(3)}){arch}";
    }

    /// <summary>
    /// Kernel version as major * 10000 + minor * 100 + build.
    /// </summary>
    public static int GetOperatingSystemNumeric()
    {
        var version = Environment.OSVersion.Version;
        return version.Major * 10000 + version.Minor * 100 + Math.Max(version.Build, 0);
    }

    public static int GetProcessorCount()
    {
        return Environment.ProcessorCount;
    }

    /// <summary>
    /// "model name" of /proc/cpuinfo (x86), else its "Hardware" line, else the processor architecture.
    /// </summary>
    public static string GetProcessorType()
    {
        return ReadKeyValue("/proc/cpuinfo", "model name", ':')
               ?? ReadKeyValue("/proc/cpuinfo", "Hardware", ':')
               ?? RuntimeInformation.ProcessArchitecture.ToString();
    }

    /// <summary>
    /// MemTotal of /proc/meminfo in MB.
    /// </summary>
    public static int GetPhysicalMemoryMB()
    {
        var memTotal = ReadKeyValue("/proc/meminfo", "MemTotal", ':');
        return memTotal != null && long.TryParse(memTotal.Split(' ')[0], out var kiloBytes) ? (int)(kiloBytes / 1024) : 0;
    }

    private static string ReadFirstLine(string path)
    {
        try
        {
            var line = File.Exists(path) ? File.ReadLines(path).FirstOrDefault()?.Trim() : null;
            return string.IsNullOrEmpty(line) ? null : line;
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static string ReadKeyValue(string path, string key, char separator)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            foreach (var line in File.ReadLines(path))
            {
                var index = line.IndexOf(separator);
                if (index > 0 && line.Substring(0, index).Trim() == key)
                {
                    var value = line.Substring(index + 1).Trim();
                    return value.Length == 0 ? null : value;
                }
            }
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            // an unreadable file gives no value, like a missing one
        }

        return null;
    }
}
