using System;
using System.Diagnostics;

namespace Unity.Licensing.Client.Analytics.AnalyticEvents
{
    /// <summary>
    /// Span of a client connection to a pipe server; the requests of the connection are its children.
    /// Dispose ends it and hands it to analytics.
    /// </summary>
    public class IpcConnectionSpan : IDisposable
    {
        private readonly Activity m_Activity;

        internal IpcConnectionSpan(Activity activity)
        {
            m_Activity = activity;
        }

        /// <summary>
        /// Records who is connected, once the client has told it (handshake).
        /// </summary>
        public void UpdateIpcContext(string protocolVersion, string userAgent, string externalCorrelationId)
        {
            m_Activity?.SetTag("protocolVersion", protocolVersion);
            m_Activity?.SetTag("userAgent", userAgent);
            m_Activity?.SetBaggage("productAgent", userAgent);
            m_Activity?.SetBaggage("externalCorrelationId", externalCorrelationId);
        }

        public void Dispose()
        {
            m_Activity?.Dispose();
        }
    }
}
