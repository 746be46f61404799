using Unity.Licensing.Ipc;

namespace Unity.Licensing.Client.Communication
{
    /// <summary>
    /// A pipe context that the handshake fills in.
    /// </summary>
    public interface IMutablePipeContext : IPipeContext
    {
        /// <summary>
        /// The handshake calls this to record the protocol version and user agent, plus an optional
        /// external correlation id.
        /// </summary>
        void Update(ClientVersion protocolVersion, string userAgent, string externalCorrelationId = null);
    }
}
