/*
 * Wraps the Activity of one command-line command, whose exit code, success and reason are set
 * separately before Dispose records the span.
 */
using System;
using System.Diagnostics;

namespace Unity.Licensing.Client.Analytics.AnalyticEvents
{
    /// <summary>
    /// Span of a command-line command. Dispose ends it and hands it to analytics.
    /// </summary>
    public class ClientCliCommandSpan : IDisposable
    {
        /// <summary>
        /// Null when no analytics listens, so every setter becomes a no-op.
        /// </summary>
        private readonly Activity m_Activity;

        internal ClientCliCommandSpan(Activity activity)
        {
            m_Activity = activity;
        }

        public void SetExitCode(int exitCode)
        {
            m_Activity?.SetTag("exitCode", exitCode);
        }

        public void SetIsSuccess(bool isSuccess)
        {
            m_Activity?.SetTag("isSuccess", isSuccess);
            // Only this setter changes the span status, so exit code and reason alone leave it
            // unset.
            m_Activity?.SetStatus(isSuccess ? ActivityStatusCode.Ok : ActivityStatusCode.Error);
        }

        public void SetReason(string reason)
        {
            m_Activity?.SetTag("reason", reason);
        }

        public void Dispose()
        {
            m_Activity?.Dispose();
        }
    }
}
