/*
 * Windows file attribute flags, of which only Normal is declared.
 */
using System;


namespace Unity.Licensing.Platform.Windows
{
    [Flags]
    public enum EFileAttributes : uint
    {
        Normal = 0x80
    }
}
