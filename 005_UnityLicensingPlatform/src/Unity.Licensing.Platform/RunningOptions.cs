/*
 * Holds two start-up settings fixed at construction: whether file watching is off, and the cloud
 * environment, wrapped once in a CloudEnvironmentInfo.
 */
namespace Unity.Licensing.Platform
{
    public class RunningOptions : IRunningOptions
    {
        public RunningOptions(bool disableFileWatcher, string cloudEnvironment)
        {
            DisableFileWatcher = disableFileWatcher;
            CurrentEnvironmentInfo = new CloudEnvironmentInfo(cloudEnvironment);
        }

        public bool DisableFileWatcher { get; }
        public CloudEnvironmentInfo CurrentEnvironmentInfo { get; }
    }
}
