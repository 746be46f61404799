using System;
using System.Diagnostics;

namespace Unity.Licensing.Client.Analytics.AnalyticEvents
{
    /// <summary>
    /// Span of the whole run of the client. Dispose ends it and hands it to analytics.
    /// </summary>
    public class ClientProcessSpan : IDisposable
    {
        private readonly Activity m_Activity;

        internal ClientProcessSpan(Activity activity)
        {
            m_Activity = activity;
        }

        /// <summary>
        /// Id shared by every span and event of this run (empty when no analytics listens).
        /// </summary>
        public string CorrelationId => m_Activity?.TraceId.ToString() ?? string.Empty;

        public void SetExitCode(int exitCode)
        {
            m_Activity?.SetTag("exitCode", exitCode);
        }

        public void Dispose()
        {
            m_Activity?.Dispose();
        }
    }
}
