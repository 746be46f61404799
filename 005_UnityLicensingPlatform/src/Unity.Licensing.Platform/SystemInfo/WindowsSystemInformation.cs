/*
 * Gathers Windows machine facts from the registry, WMI, kernel32 calls and the runtime. Several
 * lookups catch failures and return a fallback text or an empty string instead of throwing, while
 * the boot-drive and memory queries rely on native return values. The property wrappers rerun
 * their lookup on every read. GetDeviceModel falls back to GetProcessorType and
 * GetPhysicalMemoryMB when WMI gives neither a model nor a manufacturer.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;
using Unity.Licensing.Platform.Windows;
using Unity.Licensing.Platform;
using Microsoft.Win32;


namespace Unity.Licensing.Platform.SystemInfo
{
    public static class WindowsSystemInformation
    {
        private static string GetCurrentOsVersionString()
        {
            try
            {
                // Any failure, such as a missing key or value, is caught and yields "Unavailable".
                return Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion").GetValue("ProductId").ToString();
            }
            catch (Exception)
            {
                return "Unavailable";
            }
        }

        public static unsafe string GetBootDriveSerialNumber()
        {
            // The system directory's drive letter forms a volume path: "C:\Windows\system32"
            // splits at ':' to "C", giving \\.\C:. An invalid handle returns an empty string.
            using (SafeFileHandle physicalDrive = kernel32.CreateFile((@"\\.\" + Environment.SystemDirectory.Split(':').FirstOrDefault()) + ":", EFileAccess.None, EFileShare.Read | EFileShare.Write, IntPtr.Zero, ECreationDisposition.OpenExisting, EFileAttributes.Normal, IntPtr.Zero))
            {
                if (physicalDrive.IsInvalid)
                {
                    return "";
                }

                STORAGE_PROPERTY_QUERY query = new STORAGE_PROPERTY_QUERY
                {
                    PropertyId = STORAGE_PROPERTY_ID.StorageDeviceProperty,
                    QueryType = STORAGE_QUERY_TYPE.PropertyStandardQuery
                };
                var querySize = Marshal.SizeOf(query);
                STORAGE_DEVICE_DESCRIPTOR devDesc = new STORAGE_DEVICE_DESCRIPTOR();
                var outSize = Marshal.SizeOf(devDesc);
                int bytesReturned = 0;
                // The descriptor struct itself is the output buffer, so only bytes that fit in its
                // fixed size are available; a zero or negative serial offset means no serial is
                // reported.
                if (kernel32.DeviceIoControl(physicalDrive, EIOControlCode.StorageQueryProperty, ref query, querySize, out devDesc, outSize, out bytesReturned, IntPtr.Zero))
                {
                    if (devDesc.SerialNumberOffset <= 0)
                    {
                        return "";
                    }

                    var descOffset = Marshal.OffsetOf(typeof(STORAGE_DEVICE_DESCRIPTOR), nameof(STORAGE_DEVICE_DESCRIPTOR.RawDeviceProperties));
                    // SerialNumberOffset counts from the start of the descriptor, while the array
                    // starts partway in; for example, an offset of 100 with the array at 40 reads
                    // from index 60.
                    var serialOffset = devDesc.SerialNumberOffset - descOffset;
                    StringBuilder ret = new StringBuilder();
                    // Bytes are copied as characters up to the first zero byte, which ends the
                    // serial.
                    while (devDesc.RawDeviceProperties[serialOffset] != 0)
                    {
                        ret.Append((char)devDesc.RawDeviceProperties[serialOffset++]);
                    }

                    return ret.ToString();
                }
                return "";
            }
        }

        private static string GetBIOSIdentifier()
        {
            var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_BIOS");
            // Returns the SerialNumber of the first BIOS object whose value converts to text. A
            // null value throws inside the try and the loop moves on; if no object gives a usable
            // value, the result is an empty string.
            foreach (var managementBaseObject in searcher.Get())
            {
                var queryObj = (ManagementObject)managementBaseObject;
                try
                {
                    return queryObj.GetPropertyValue("SerialNumber").ToString();
                }
                catch
                {
                    // ignore
                }
            }

            return "";
        }

        public static string CurrentOsVersionString { get { return GetCurrentOsVersionString(); } }
        public static string BootDriveSerialNumber { get { return GetBootDriveSerialNumber(); } }
        public static string BIOSIdentifier { get { return GetBIOSIdentifier(); } }
        /// <summary>
        /// FirstOrDefault gives null when CommonUtils returns no addresses.
        /// </summary>
        public static string MacAddress { get { return CommonUtils.GetMacAddresses().FirstOrDefault(); } }

        public static bool MacAddressExists(string macAddr)
        {
            return CommonUtils.GetMacAddresses().Contains(macAddr);
        }

        public static string GetOperatingSystem()
        {
            var osName = "Unknown Windows version";
            var ver = Environment.OSVersion.Version;
            int minor = ver.Minor;
            int major = ver.Major;
            int build = ver.Build;
            // The chain maps the NT major and minor numbers to a name; for example, 6.1 gives
            // "Windows 7". Versions matching neither this chain nor the 10.0 case below keep
            // "Unknown Windows version".
            if (major <= 4)
                osName = "Windows NT";
            else if (major == 5 && minor == 0)
                osName = "Windows 2000";
            else if (major == 5 && minor == 1)
                osName = "Windows XP";
            else if (major == 5 && minor == 2)
                osName = "Windows 2003 Server";
            else if (major == 6 && minor == 0)
                osName = "Windows Vista";
            else if (major == 6 && minor == 1)
                osName = "Windows 7";
            else if (major == 6 && minor == 2)
                osName = "Windows 8";
            else if (major == 6 && minor >= 3)
                osName = "Windows 8.1";


            // Special case for Windows 10 and Windows 11.
            // https://docs.microsoft.com/en-us/windows/win32/sysinfo/operating-system-version
            // https://docs.microsoft.com/en-us/windows/win32/sysinfo/operating-system-version
            // Windows 11's OS version numbers are 10.0, build >= 22000
            if (major == 10 && minor == 0)
            {
                if (build < 22000) // Build 22000 was the first build of Windows 11
                {
                    osName = "Windows 10";
                }
                else
                {
                    osName = "Windows 11";
                }
            }

            // For example, version 10.0.19045 on a 64-bit system gives "Windows 10 (10.0.19045)
            // 64bit"; a 32-bit system drops the suffix.
            string arch = (Environment.Is64BitOperatingSystem) ? " 64bit" : "";

            return $"{osName} ({major}.{minor}.{build}){arch}";
        }

        public static int GetOperatingSystemNumeric()
        {
            // Encodes major and minor as one number: 6.1 gives 610, 6.3 gives 630 and 10.0 gives
            // 1000.
            return Environment.OSVersion.Version.Major * 100 + Environment.OSVersion.Version.Minor * 10;
        }

        public static int GetProcessorCount()
        {
            return Environment.ProcessorCount;
        }

        public static int GetPhysicalMemoryMB()
        {
            var gmse = new MEMORYSTATUSEX();
            var ret = kernel32.GlobalMemoryStatusEx(gmse);
            // ullTotalPhys is in bytes, so 17179869184 becomes 16384 MB; a failed call gives 0.
            return ret ? (int)(gmse.ullTotalPhys / (1024ul * 1024ul)) : 0;
        }

        public static string GetDeviceName()
        {
            return Environment.MachineName;
        }

        public static string GetDeviceModel()
        {
            string returnValue = "";
            var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystem");
            // Each WMI object appends to the result, and an exception from a missing property is
            // swallowed for that object. Model "M" with manufacturer "X" gives "M (X)"; an empty
            // model with manufacturer "X" gives "Unknown (X)". When both are empty, the result
            // falls back to the processor name and memory, such as "<cpu> (16384 MB)".
            foreach (var managementBaseObject in searcher.Get())
            {
                var queryObj = (ManagementObject)managementBaseObject;
                try
                {
                    string manufacturer = queryObj.GetPropertyValue("Manufacturer").ToString();
                    string model = queryObj.GetPropertyValue("Model").ToString();
                    if (!string.IsNullOrEmpty(manufacturer) || !string.IsNullOrEmpty(model))
                    {
                        returnValue += string.IsNullOrEmpty(model) ? "Unknown" : model;
                        if (!string.IsNullOrEmpty(manufacturer))
                            returnValue += " (" + manufacturer + ")";
                    }

                    if (string.IsNullOrEmpty(returnValue))
                    {
                        var cpu = GetProcessorType();
                        int mem = GetPhysicalMemoryMB();
                        returnValue = $"{cpu} ({mem} MB)";
                    }
                }
                catch
                {
                    // ignore
                }
            }

            return returnValue;
        }

        public static string GetProcessorType()
        {
            // Windows usually adds junk between vendor and centralprocessor like
            // "GenuineIntel          Intel(R) Core(TM) i9-97AWTFOMG CPU @ 6.66GHz"
            // replace strings of multiple spaces with a single space.
            try
            {
                // Any failure, including a missing key, is caught and yields "Unknown processor
                // type".
                string processorKey = Registry.LocalMachine.OpenSubKey("HARDWARE\\DESCRIPTION\\System\\CentralProcessor\\0\\").GetValue("ProcessorNameString").ToString();
                // A run of spaces at the start or end also becomes one space rather than being
                // removed.
                var regex = new Regex("[ ]{2,}", RegexOptions.None);
                return regex.Replace(processorKey, " ");
            }
            catch
            {
                return "Unknown processor type";
            }
        }

        public static string GetSystemLanguageISO()
        {
            // Reports the culture the OS was installed with, such as "en-US", not the current
            // user's UI culture.
            return CultureInfo.InstalledUICulture.Name;
        }
    }
}
