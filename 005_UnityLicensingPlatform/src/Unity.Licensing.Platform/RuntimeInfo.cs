/*
 * Answers operating-system questions by forwarding to .NET's OperatingSystem and
 * RuntimeInformation checks; every property is evaluated again on each read, not cached.
 */
using System;
using System.Runtime.InteropServices;


namespace Unity.Licensing.Platform
{
    public class RuntimeInfo : IRuntimeInfo
    {
        public bool IsWindows => OperatingSystem.IsWindows();
        public bool IsOSX => OperatingSystem.IsMacOS();
        public bool IsLinux => OperatingSystem.IsLinux();
        public bool IsWindows10OrGreater => OperatingSystem.IsWindowsVersionAtLeast(10);
        public string OSVersion => RuntimeInformation.OSDescription;
    }
}
