/*
 * Wraps the Activity of a background operation and tags its outcome, which Dispose then records.
 * The factory tags it as a success at the start; SetExecutionResult overwrites that tag, so call
 * it before Dispose.
 */
using System;
using System.Diagnostics;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Client.Analytics.AnalyticEvents
{
    /// <summary>
    /// Span of a background operation. Dispose ends it and hands it to analytics.
    /// </summary>
    public class BackgroundProcessSpan : IDisposable
    {
        /// <summary>
        /// Null when no analytics listens; every member then does nothing.
        /// </summary>
        private readonly Activity m_Activity;

        internal BackgroundProcessSpan(Activity activity)
        {
            m_Activity = activity;
        }

        public void SetExecutionResult(Result result)
        {
            // Result.Success and Result.Error become the success flag and the reason; the exit
            // code keeps its default.
            SetExecutionResult(result.Success, result.Error);
        }

        public void SetExecutionResult(bool isSuccess, string reason = "", int exitCode = 1000)
        {
            m_Activity?.SetTag("isSuccess", isSuccess);
            m_Activity?.SetTag("reason", reason);
            m_Activity?.SetTag("exitCode", exitCode);
            // A failure sets the Error status with no description; the reason is carried only in
            // the tag.
            m_Activity?.SetStatus(isSuccess ? ActivityStatusCode.Ok : ActivityStatusCode.Error);
        }

        public void Dispose()
        {
            m_Activity?.Dispose();
        }
    }
}
