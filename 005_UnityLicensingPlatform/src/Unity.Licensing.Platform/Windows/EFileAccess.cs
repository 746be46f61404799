/*
 * CreateFile access flags; None requests neither read nor write rights.
 */
using System;


namespace Unity.Licensing.Platform.Windows
{
    [Flags]
    public enum EFileAccess : uint
    {
        None = 0
    }
}
