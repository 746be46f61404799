/*
 * Request carrying the protocol version, user agent and external correlation id that
 * IpcConnectionSpan.UpdateIpcContext records.
 */
namespace Unity.Licensing.Ipc.Messages
{
    public class HandshakeRequest : Message
    {
        public string ProtocolVersion { get; set; }
        public string UserAgent { get; set; }
        public string ExternalCorrelationId { get; set; }
    }
}
