// Stand-in for Unity.Licensing.Analytics (Unity's analytics library and backend, not served): keeps what the builder is given, writes each finished span/event to the log and sends nothing.
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Extensions.Configuration;

namespace Unity.Licensing.Analytics
{
    /// <summary>
    /// Settings of the <see cref="AnalyticService"/>, given fluently.
    /// </summary>
    public class AnalyticBuilder
    {
        internal string SourceName { get; private set; }
        internal IConfiguration Configuration { get; private set; }
        internal IDictionary<string, string> CommonHeader { get; private set; } = new Dictionary<string, string>();
        internal ActivityTraceId CorrelationId { get; private set; }
        internal ISet<string> BagDataToInclude { get; private set; } = new HashSet<string>();
        internal ISet<string> OptOutExemptList { get; private set; } = new HashSet<string>();

        /// <summary>
        /// Name of the <see cref="ActivitySource"/> whose activities are the spans to record.
        /// </summary>
        public AnalyticBuilder WithSourceName(string sourceName)
        {
            SourceName = sourceName;
            return this;
        }

        /// <summary>
        /// Configuration read at each record: <c>Analytics::IsDisabled</c> and <c>Analytics::OptOut</c>.
        /// </summary>
        public AnalyticBuilder WithConfiguration(IConfiguration configuration)
        {
            Configuration = configuration;
            return this;
        }

        public AnalyticBuilder WithCommonHeader(IDictionary<string, string> commonHeader)
        {
            CommonHeader = commonHeader;
            return this;
        }

        public AnalyticBuilder WithCorrelationId(ActivityTraceId correlationId)
        {
            CorrelationId = correlationId;
            return this;
        }

        /// <summary>
        /// Baggage keys of an activity that are recorded with it.
        /// </summary>
        public AnalyticBuilder WithBagDataToInclude(ISet<string> bagDataToInclude)
        {
            BagDataToInclude = bagDataToInclude;
            return this;
        }

        /// <summary>
        /// Span and event names still recorded when the user has opted out.
        /// </summary>
        public AnalyticBuilder WithOptOutExemptList(ISet<string> optOutExemptList)
        {
            OptOutExemptList = optOutExemptList;
            return this;
        }
    }
}
