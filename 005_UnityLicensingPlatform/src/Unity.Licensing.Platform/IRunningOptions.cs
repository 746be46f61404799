namespace Unity.Licensing.Platform
{
    /// <summary>
    /// Options of the running client that the services read.
    /// </summary>
    public interface IRunningOptions
    {
        bool DisableFileWatcher { get; }
        CloudEnvironmentInfo CurrentEnvironmentInfo { get; }
    }
}
