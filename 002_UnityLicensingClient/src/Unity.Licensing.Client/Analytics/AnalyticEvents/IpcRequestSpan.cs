/*
 * Wraps the Activity of one pipe request, recording the request name and the response's type, code
 * and outcome before Dispose ends the span.
 */
using System;
using System.Diagnostics;
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client.Analytics.AnalyticEvents
{
    /// <summary>
    /// Span of one request received on the pipe. Dispose ends it and hands it to analytics.
    /// </summary>
    public class IpcRequestSpan : IDisposable
    {
        private readonly Activity m_Activity;

        internal IpcRequestSpan(Activity activity)
        {
            m_Activity = activity;
        }

        public void SetRequestName(string requestName)
        {
            m_Activity?.SetTag("requestName", requestName);
        }

        /// <summary>
        /// The response must not be null: its code is read before any null check on the activity.
        /// </summary>
        public void SetResponse(Response response)
        {
            // Only codes 200 to 299 count as success, so 204 gives Ok and 404 or 0 gives Error.
            var isSuccess = response.ResponseCode is >= 200 and < 300;
            m_Activity?.SetTag("responseType", response.MessageType);
            m_Activity?.SetTag("responseCode", response.ResponseCode);
            m_Activity?.SetTag("isSuccess", isSuccess);
            // On failure the ResponseStatus text becomes the status description; on success the
            // description is null.
            m_Activity?.SetStatus(isSuccess ? ActivityStatusCode.Ok : ActivityStatusCode.Error, isSuccess ? null : response.ResponseStatus);
        }

        public void Dispose()
        {
            m_Activity?.Dispose();
        }
    }
}
