namespace Unity.Licensing.Platform
{
    public interface ICmdService
    {
        /// <returns>The exit code of the command.</returns>
        int RunInBash(string cmd, out string output);
    }
}
