/*
 * P/Invoke bindings to the macOS CoreFoundation and IOKit frameworks. The CoreFoundation wrappers
 * turn a .NET string into a CFString and read a CFString back. The IOKit calls look up a registry
 * entry by path, read one property of it as a CF object, and release the entry with
 * IOObjectRelease.
 */
using System;
using System.Runtime.InteropServices;


namespace Unity.Licensing.Platform
{
    /// <summary>
    /// macOS native calls used to read the machine identifiers.
    /// </summary>
    internal static class Interop
    {
        internal static class CoreFoundation
        {
            private const string k_CoreFoundationLibrary = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
            /// <summary>
            /// Must agree with the LPUTF8Str marshalling of the string argument, since
            /// CoreFoundation decodes those bytes with this encoding.
            /// </summary>
            private const uint k_CFStringEncodingUTF8 = 0x08000100;

            /// <summary>
            /// Mirrors CoreFoundation's CFRange, whose two fields are CFIndex, a signed
            /// pointer-sized integer, which is why they are IntPtr.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            private struct CFRange
            {
                public IntPtr Location;
                public IntPtr Length;
            }

            [DllImport(k_CoreFoundationLibrary, EntryPoint = "CFStringCreateWithCString")]
            private static extern SafeCFHandle CFStringCreateWithCString(IntPtr allocator, [MarshalAs(UnmanagedType.LPUTF8Str)] string value, uint encoding);

            [DllImport(k_CoreFoundationLibrary)]
            private static extern IntPtr CFStringGetLength(SafeCFHandle value);

            /// <summary>
            /// CharSet.Unicode marshals the buffer as UTF-16, the unit in which CFString gives its
            /// characters.
            /// </summary>
            [DllImport(k_CoreFoundationLibrary, CharSet = CharSet.Unicode)]
            private static extern void CFStringGetCharacters(SafeCFHandle value, CFRange range, [Out] char[] buffer);

            [DllImport(k_CoreFoundationLibrary)]
            internal static extern void CFRelease(IntPtr value);

            internal static SafeCFHandle CFStringCreateWithCString(string value)
            {
                // A zero allocator asks CoreFoundation to use its default allocator.
                return CFStringCreateWithCString(IntPtr.Zero, value, k_CFStringEncodingUTF8);
            }

            internal static string CFStringToString(SafeCFHandle value)
            {
                // The length counts UTF-16 units, not bytes, so it sizes the char buffer directly.
                // For example, a 5-character string fills a 5-char buffer in one copy.
                var length = CFStringGetLength(value);
                var buffer = new char[(int)length];
                CFStringGetCharacters(value, new CFRange { Location = IntPtr.Zero, Length = length }, buffer);
                return new string(buffer);
            }
        }

        internal static class IOKit
        {
            private const string k_IOKitLibrary = "/System/Library/Frameworks/IOKit.framework/IOKit";

            [DllImport(k_IOKitLibrary)]
            internal static extern uint IORegistryEntryFromPath(uint masterPort, [MarshalAs(UnmanagedType.LPUTF8Str)] string path);

            [DllImport(k_IOKitLibrary)]
            internal static extern SafeCFHandle IORegistryEntryCreateCFProperty(uint entry, IntPtr key, IntPtr allocator, uint options);

            [DllImport(k_IOKitLibrary)]
            internal static extern int IOObjectRelease(uint entry);
        }
    }
}
