// Stand-in for Unity.Licensing.Analytics (Unity's analytics library and backend, not served): keeps what the builder is given, writes each finished span/event to the log and sends nothing.
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Unity.Licensing.Analytics
{
    public static class AnalyticsServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the <see cref="AnalyticService"/> singleton, configured by <paramref name="configure"/> when first resolved.
        /// </summary>
        public static IServiceCollection AddAnalytics(this IServiceCollection services, Func<AnalyticBuilder, IServiceProvider, AnalyticBuilder> configure)
        {
            return services.AddSingleton(p => new AnalyticService(configure(new AnalyticBuilder(), p), p.GetRequiredService<ILogger<AnalyticService>>()));
        }
    }
}
