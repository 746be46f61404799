namespace Unity.Licensing.Ipc
{
    public static class IpcConst
    {
        /// <summary>
        /// The IPC protocol version this client speaks.
        /// </summary>
        public static readonly ClientVersion Version = new ClientVersion(1, 6);

        /// <summary>
        /// A client's protocol version is supported when it has our major version and a minor version
        /// no higher than ours (we understand every older minor of our major, none newer).
        /// A version that is not "major.minor" is not supported.
        /// </summary>
        public static bool IsProtocolVersionSupported(string version)
        {
            return ClientVersion.TryParse(version, out var clientVersion)
                && clientVersion.Major == Version.Major
                && clientVersion <= Version;
        }
    }
}
