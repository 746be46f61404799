// Stand-in for Unity.Licensing.Logging.Log4Net (Unity's log4net wrapper, not served): hands the work to the log4net package.
using System;
using Microsoft.Extensions.Logging;

namespace Unity.Licensing.Logging.Log4Net
{
    public static class Log4NetLoggingBuilderExtensions
    {
        private const string k_RepositoryName = "Unity.Licensing.Logging.Log4Net";

        /// <summary>
        /// Adds a provider writing to the log4net appenders set up by <paramref name="configure"/>.
        /// </summary>
        public static ILoggingBuilder AddLog4Net(this ILoggingBuilder builder, Action<Log4NetProviderBuilder> configure)
        {
            var providerBuilder = new Log4NetProviderBuilder(k_RepositoryName);
            configure(providerBuilder);
            return builder.AddProvider(providerBuilder.Build());
        }
    }
}
