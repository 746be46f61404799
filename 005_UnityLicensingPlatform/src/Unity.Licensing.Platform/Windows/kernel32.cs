/*
 * Declares the kernel32 functions used to read storage and memory details. CreateFile returns a
 * SafeFileHandle that DeviceIoControl then takes, so the device is closed when that wrapper is
 * disposed. GlobalMemoryStatusEx fills a MEMORYSTATUSEX built by the caller. Because of
 * SetLastError, the error code of a failed call can be read with Marshal.GetLastWin32Error.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;


namespace Unity.Licensing.Platform.Windows
{
    /// <summary>
    /// Windows kernel32 calls used to read the system information.
    /// </summary>
    public static class kernel32
    {
        /// <summary>
        /// CharSet.Unicode binds the wide-character CreateFileW entry point.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern SafeFileHandle CreateFile(string fileName, EFileAccess desiredAccess, EFileShare shareMode, IntPtr securityAttributes,
            ECreationDisposition creationDisposition, EFileAttributes flagsAndAttributes, IntPtr templateFile);

        /// <summary>
        /// The two sizes are byte counts; bytesReturned tells how much of the descriptor was
        /// filled.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DeviceIoControl(SafeFileHandle device, EIOControlCode ioControlCode, ref STORAGE_PROPERTY_QUERY inBuffer, int inBufferSize,
            out STORAGE_DEVICE_DESCRIPTOR outBuffer, int outBufferSize, out int bytesReturned, IntPtr overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX buffer);
    }
}
