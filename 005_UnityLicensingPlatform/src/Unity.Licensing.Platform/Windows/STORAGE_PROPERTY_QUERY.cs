/*
 * Input block for the storage-property query: which property, which query type, and one trailing
 * byte matching the native layout.
 */
using System.Runtime.InteropServices;


namespace Unity.Licensing.Platform.Windows
{
    [StructLayout(LayoutKind.Sequential)]
    public struct STORAGE_PROPERTY_QUERY
    {
        public STORAGE_PROPERTY_ID PropertyId;
        public STORAGE_QUERY_TYPE QueryType;

        // AdditionalParameters[1] of the native layout
        public byte AdditionalParameters;
    }
}
