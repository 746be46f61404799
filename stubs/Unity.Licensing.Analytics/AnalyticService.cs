// Stand-in for Unity.Licensing.Analytics (Unity's analytics library and backend, not served): keeps what the builder is given, writes each finished span/event to the log and sends nothing.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Unity.Licensing.Analytics
{
    /// <summary>
    /// Records spans and events to the log while it lives; sends nothing.
    /// Spans: every <see cref="Activity"/> of the <see cref="ActivitySource"/> named by
    /// <see cref="AnalyticBuilder.WithSourceName"/>, recorded when it stops.
    /// Events: <see cref="SendEvent"/>.
    /// Nothing is recorded when <c>Analytics::IsDisabled</c> is true, nor, when <c>Analytics::OptOut</c>
    /// is true, anything whose name is not in the opt-out exempt list.
    /// </summary>
    public class AnalyticService
    {
        private const string k_EventSourceName = "Unity.Licensing.Analytics.Events";
        private const string k_IsDisabledConfigKey = "Analytics::IsDisabled";
        private const string k_OptOutConfigKey = "Analytics::OptOut";

        private static readonly ActivitySource s_EventSource = new ActivitySource(k_EventSourceName);

        private readonly AnalyticBuilder m_Settings;
        private readonly ILogger<AnalyticService> m_Logger;
        private readonly ActivityListener m_Listener;

        internal AnalyticService(AnalyticBuilder settings, ILogger<AnalyticService> logger)
        {
            m_Settings = settings;
            m_Logger = logger;
            m_Listener = new ActivityListener
            {
                ShouldListenTo = source => source.Name == m_Settings.SourceName || source.Name == k_EventSourceName,
                Sample = (ref ActivityCreationOptions<ActivityContext> _) => ActivitySamplingResult.AllDataAndRecorded,
                ActivityStopped = Record,
            };
            ActivitySource.AddActivityListener(m_Listener);

            m_Logger.LogInformation("Analytics {SourceName} (correlation id {CorrelationId}) is logged here, not sent. Common header: {CommonHeader}",
                m_Settings.SourceName, m_Settings.CorrelationId, Format(m_Settings.CommonHeader.Select(h => new KeyValuePair<string, object>(h.Key, h.Value))));
        }

        /// <summary>
        /// Records the event <paramref name="name"/> with its <paramref name="data"/> in every live
        /// <see cref="AnalyticService"/> (none before the service is created or after <see cref="ShutDown"/>).
        /// </summary>
        public static void SendEvent(string name, IDictionary<string, object> data)
        {
            using var activity = s_EventSource.StartActivity(name);
            if (activity == null)
            {
                return;
            }

            foreach (var item in data ?? new Dictionary<string, object>())
            {
                activity.SetTag(item.Key, item.Value);
            }
        }

        /// <summary>
        /// Everything is written when it finishes, so nothing waits: always true.
        /// </summary>
        public Task<bool> ForceFlush()
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// Stops recording.
        /// </summary>
        public void ShutDown()
        {
            m_Listener.Dispose();
        }

        private void Record(Activity activity)
        {
            var kind = activity.Source.Name == k_EventSourceName ? "event" : "span";
            var name = activity.OperationName;
            if (!IsRecorded(name))
            {
                m_Logger.LogDebug("Analytics {Kind} {Name} not recorded (analytics disabled or opted out)", kind, name);
                return;
            }

            var baggage = activity.Baggage
                .Where(item => m_Settings.BagDataToInclude.Contains(item.Key))
                .Select(item => new KeyValuePair<string, object>(item.Key, item.Value));
            m_Logger.LogInformation("Analytics {Kind} {Name} ({DurationMs} ms, {Status}) {Tags} {Baggage}",
                kind, name, (long)activity.Duration.TotalMilliseconds, activity.Status, Format(activity.TagObjects), Format(baggage));
        }

        private bool IsRecorded(string name)
        {
            if (IsSet(k_IsDisabledConfigKey))
            {
                return false;
            }

            return !IsSet(k_OptOutConfigKey) || m_Settings.OptOutExemptList.Contains(name);
        }

        private bool IsSet(string key)
        {
            return bool.TryParse(m_Settings.Configuration?[key], out var value) && value;
        }

        private static string Format(IEnumerable<KeyValuePair<string, object>> items)
        {
            return "{" + string.Join(", ", items.Select(item => item.Key + "=" + item.Value)) + "}";
        }
    }
}
