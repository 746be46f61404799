/*
 * CreateFile share flags; Read and Write combine to allow other handles.
 */
using System;


namespace Unity.Licensing.Platform.Windows
{
    [Flags]
    public enum EFileShare : uint
    {
        Read = 0x1,
        Write = 0x2
    }
}
