using System;


namespace Unity.Licensing.Platform.FileSystem
{
    /// <summary>
    /// Gives the current UTC date and time.
    /// </summary>
    public delegate DateTime GetCurrentUtcDateTime();
}
