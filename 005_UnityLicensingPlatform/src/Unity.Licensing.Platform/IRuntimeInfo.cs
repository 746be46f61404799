namespace Unity.Licensing.Platform
{
    /// <summary>
    /// Describes the operating system the client is running on.
    /// </summary>
    public interface IRuntimeInfo
    {
        bool IsWindows { get; }
        bool IsOSX { get; }
        bool IsLinux { get; }
        bool IsWindows10OrGreater { get; }
        string OSVersion { get; }
    }
}
