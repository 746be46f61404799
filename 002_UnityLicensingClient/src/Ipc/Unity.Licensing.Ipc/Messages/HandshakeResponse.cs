/*
 * Response with ProtocolVersion as a string, session, machine and correlation ids, the product
 * version and a read-only string-to-string Context map.
 */
using System.Collections.Generic;

namespace Unity.Licensing.Ipc.Messages
{
    public class HandshakeResponse : Response
    {
        public string ProtocolVersion { get; set; }
        public string SessionId { get; set; }
        public string AssemblyProductVersion { get; set; }
        public string MachineId { get; set; }
        public string CorrelationId { get; set; }
        public IReadOnlyDictionary<string, string> Context { get; set; }
    }
}
