/*
 * Managed layout of the Win32 memory-status block that GlobalMemoryStatusEx fills in; as a class,
 * it is passed by reference.
 */
using System.Runtime.InteropServices;


namespace Unity.Licensing.Platform.Windows
{
    [StructLayout(LayoutKind.Sequential)]
    public class MEMORYSTATUSEX
    {
        /// <summary>
        /// The native call rejects the buffer unless dwLength holds this structure's size, so it is
        /// set here before any call.
        /// </summary>
        public uint dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>();
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }
}
