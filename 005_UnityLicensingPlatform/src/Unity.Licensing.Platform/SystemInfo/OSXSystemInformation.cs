/*
 * Gathers macOS machine facts: hardware identifiers from the IOKit registry root, sysctl values,
 * the OS version from Gestalt, and host, CPU, memory and language data from .NET. Each IOKit
 * reader builds a CFString key, opens the root service entry, copies the named property, releases
 * the entry and returns an empty string when the property is absent. String sysctl values are read
 * with a size query followed by a fill call, while the numeric reader assumes an eight-byte value.
 * The OS version is read once into static fields by whichever version getter runs first.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Unity.Licensing.Platform.Linux;


namespace Unity.Licensing.Platform.SystemInfo
{
    public static class OSXSystemInformation
    {
        // Apple's boilerplate macros
        private const int gestaltSystemVersionMajor = 0x73797331;
        private const int gestaltSystemVersionMinor = 0x73797332;
        private const int gestaltSystemVersionBugFix = 0x73797333;

        /// <summary>
        /// Cached version parts; a major value of zero means not yet read, so the Gestalt calls run
        /// again on every version request while major stays zero.
        /// </summary>
        private static int osxMajor;
        private static int osxMinor;
        private static int osxBugfix;


        [DllImport("/System/Library/Frameworks/CoreServices.framework/CoreServices")]
        internal static extern short Gestalt(int selector, ref int response);

        [DllImport("/System/Library/Frameworks/CoreServices.framework/CoreServices")]
        internal static extern int sysctlbyname([MarshalAs(UnmanagedType.LPStr)] string property, IntPtr output, IntPtr oldLen, IntPtr newp, uint newlen);


        public static string GetDeviceUniqueIdentifier()
        {
            using (var identifier = Interop.CoreFoundation.CFStringCreateWithCString("IOPlatformUUID"))
            {
                // "IOService:/" names the registry root, which carries the platform UUID and
                // serial number properties.
                var _entry = Interop.IOKit.IORegistryEntryFromPath(0, "IOService:/");
                using SafeCFHandle propertyRef = Interop.IOKit.IORegistryEntryCreateCFProperty(_entry, identifier.DangerousGetHandle(), IntPtr.Zero, 0);
                // The entry is released as soon as the property is copied; the returned CF handle
                // is owned separately and freed by its using block.
                Interop.IOKit.IOObjectRelease(_entry);
                // An invalid handle, meaning the property was not found, yields an empty string
                // rather than null.
                return !propertyRef.IsInvalid ? Interop.CoreFoundation.CFStringToString(propertyRef) : "";
            }
        }

        public static string GetDeviceSerialNumber()
        {
            using (var identifier = Interop.CoreFoundation.CFStringCreateWithCString("IOPlatformSerialNumber"))
            {
                var _entry = Interop.IOKit.IORegistryEntryFromPath(0, "IOService:/");
                using SafeCFHandle propertyRef = Interop.IOKit.IORegistryEntryCreateCFProperty(_entry, identifier.DangerousGetHandle(), IntPtr.Zero, 0);
                Interop.IOKit.IOObjectRelease(_entry);
                return !propertyRef.IsInvalid ? Interop.CoreFoundation.CFStringToString(propertyRef) : "";
            }
        }

        public static string GetMacAddress()
        {
            // Takes whichever address CommonUtils lists first, or null when it lists none.
            return CommonUtils.GetMacAddresses().FirstOrDefault();
        }


        public static string GetSystemProperty(string property)
        {
            // get length of buffer that holds value of sysctl
            var sysctlValueLength = Marshal.AllocHGlobal(IntPtr.Size);
            try
            {
                // With a null output buffer, sysctl only writes the required byte count into the
                // length slot.
                var code = sysctlbyname(property, IntPtr.Zero, sysctlValueLength, IntPtr.Zero, 0);
                if (code != 0)
                    return "";
                // The length slot holds a pointer-sized count, so it is read back as an IntPtr.
                var valueLength = (int)Marshal.ReadIntPtr(sysctlValueLength);
                var sysctlValue = Marshal.AllocHGlobal(valueLength);
                try
                {
                    code = sysctlbyname(property, sysctlValue, sysctlValueLength, IntPtr.Zero, 0);
                    if (code != 0)
                        return "";
                    // The buffer is decoded as UTF-8 up to its first NUL terminator.
                    return Marshal.PtrToStringUTF8(sysctlValue);
                }
                finally
                {
                    Marshal.FreeHGlobal(sysctlValue);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(sysctlValueLength);
            }
        }

        public static long GetSystemPropertyLong(string property)
        {
            var sysctlValueLength = Marshal.AllocHGlobal(IntPtr.Size);
            try
            {
                int valueLength = 8;
                // The length slot is preset to eight so that sysctl writes at most eight bytes
                // into the buffer.
                Marshal.WriteIntPtr(sysctlValueLength, valueLength);
                var sysctlValue = Marshal.AllocHGlobal(8);
                try
                {
                    var code = sysctlbyname(property, sysctlValue, sysctlValueLength, IntPtr.Zero, 0);
                    // A failed call returns 0, which callers cannot tell apart from a real zero
                    // value.
                    return code != 0 ? 0 : Marshal.ReadInt64(sysctlValue);
                }
                finally
                {
                    Marshal.FreeHGlobal(sysctlValue);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(sysctlValueLength);
            }
        }

        /// <summary>
        /// Out-of-range checks only print a message, so execution continues with the suspect
        /// values.
        /// </summary>
        private static void AssertFormatMsg(bool cond, string msg)
        {
            if (!cond)
                Console.WriteLine(msg);
        }

        private static void EnsureSystemVersionInited()
        {
            if (osxMajor == 0)
            {
                Gestalt(gestaltSystemVersionMajor, ref osxMajor);
                Gestalt(gestaltSystemVersionMinor, ref osxMinor);
                Gestalt(gestaltSystemVersionBugFix, ref osxBugfix);
                // The status codes returned by Gestalt are ignored; only the resulting values are
                // range checked.
                AssertFormatMsg(osxMajor > 0 && osxMajor <= 99, $"Gestalt(VersionMajor) returned {osxMajor} for osx major version");
                AssertFormatMsg(osxMinor >= 0 && osxMinor <= 99, $"Gestalt(VersionMinor) returned {osxMinor} for osx minor version");
                AssertFormatMsg(osxBugfix >= 0 && osxBugfix <= 99, $"Gestalt(VersionBugFix) returned {osxBugfix} for osx bugfix version");
            }
        }

        public static string GetOperatingSystem()
        {
            EnsureSystemVersionInited();
            // macOS version like "Mac OS X 10.14.3"
            return $"Mac OS X {osxMajor}.{osxMinor}.{osxBugfix}";
        }

        public static int GetOperatingSystemNumeric()
        {
            EnsureSystemVersionInited();
            // Packs the version parts into one comparable number; for 10.14.3 this gives 3 +
            // 14*100 + 10*10000 = 101403.
            return osxBugfix + osxMinor * 100 + osxMajor * 10000;
        }

        public static int GetProcessorCount()
        {
            return Environment.ProcessorCount;
        }

        public static int GetPhysicalMemoryMB()
        {
            // hw.memsize is a byte count; 17179869184 bytes divided by 1048576 gives 16384 MB,
            // with the float result truncated to int.
            return (int)(GetSystemPropertyLong("hw.memsize") / (1024.0f * 1024.0f));
        }

        public static string GetDeviceName()
        {
            return Dns.GetHostName();
        }

        public static string GetDeviceModel()
        {
            return GetSystemProperty("hw.model");
        }

        public static string GetProcessorType()
        {
            return GetSystemProperty("machdep.cpu.brand_string");
        }

        public static string GetSystemLanguageISO()
        {
            return CultureInfo.InstalledUICulture.Name;
        }

        /// <summary>
        /// These properties query the system on every read and cache nothing.
        /// </summary>
        public static string DeviceUniqueIdentifier { get { return GetDeviceUniqueIdentifier(); } }
        public static string DeviceSerialNumber { get { return GetDeviceSerialNumber(); } }
        public static string MacAddress { get { return GetMacAddress(); } }

        public static bool MacAddressExists(string macAddr)
        {
            // Uses exact, case-sensitive string equality, so the argument must match CommonUtils'
            // address format exactly.
            return CommonUtils.GetMacAddresses().Contains(macAddr);
        }
    }
}
