/*
 * Reads service settings from an IConfiguration and keeps its remote part current. On construction
 * it picks the environment (default "production") and makes sure the cache directory for the
 * remote config exists. If no cached copy is present, it starts a download, without waiting in
 * production and blocking until it finishes elsewhere. It then runs a background loop that
 * downloads again every polling period, one hour unless overridden, until Dispose cancels it. A
 * download succeeds only once the configuration signals a reload, after which ConfigurationUpdated
 * fires.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Primitives;

using Unity.Licensing.Client.Analytics;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Platform;
using Unity.Licensing.Platform.FileSystem;

namespace Unity.Licensing.Client.Configuration
{
    public class ServicesConfiguration : IServicesConfiguration, IDisposable
    {
        private readonly CancellationTokenSource m_CancellationTokenSource = new CancellationTokenSource();

        private IConfiguration m_Config;
        private readonly IFileSystem m_FileSystem;

        /// <summary>
        /// Download Timeout In Millisecond
        /// </summary>
        private int m_DownloadTimeoutInMillisecond = k_DefaultDownloadTimeoutInMillisecond;
        internal const int k_DefaultDownloadTimeoutInMillisecond = 10000;

        private readonly TimeSpan m_TimerPeriod = k_DefaultPollingPeriod;

        static readonly TimeSpan k_DefaultPollingPeriod = TimeSpan.FromHours(1);
        static readonly Uri k_DefaultServicesConfigBaseUri = new Uri("https://public-cdn.cloud.example/config");
        static readonly Uri k_DefaultServicesConfigBaseUri_China = new Uri("https://public-cdn.cloud-china.example/config");
        readonly ILogger<ServicesConfiguration> m_Logger;
        readonly Task m_PollingLoop;
        readonly IConfigurationLoader m_ClientConfigurationLoader;
        readonly CloudEnvironmentInfo m_CurrentEnvironmentInfo;
        readonly string m_CachedRemoteConfigFilePath;
        internal const string ServicesConfigBaseUrlJsonPropertyName = "servicesConfigBaseUrl";
        internal const string ConfigurationPollingPeriodJsonPropertyName = "configurationPollingPeriod";

        /// <summary>
        /// Starts with an empty handler so it can be invoked without a null check after each
        /// successful download.
        /// </summary>
        internal event Action ConfigurationUpdated = () => { };

        public ServicesConfiguration(ILogger<ServicesConfiguration> logger, IConfiguration configuration, IFileSystem fileSystem, IConfigurationLoader configurationLoader, int downloadTimeOutInMillisecond = k_DefaultDownloadTimeoutInMillisecond)
        {
            m_DownloadTimeoutInMillisecond = downloadTimeOutInMillisecond;
            m_Logger = logger;
            m_Config = configuration ?? throw new ArgumentNullException(nameof(configuration));
            m_FileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
            m_ClientConfigurationLoader = configurationLoader ?? throw new ArgumentNullException(nameof(configurationLoader));

            // The environment comes from the "currentEnvironment" key, and it selects both the
            // cache file path and the default base URL.
            var environment = GetConfigurationOrDefault<string>("currentEnvironment", "production");
            m_CurrentEnvironmentInfo = new CloudEnvironmentInfo(environment);
            m_CachedRemoteConfigFilePath = UnityPaths.GetCachedRemoteServicesConfigurationFilePath(m_CurrentEnvironmentInfo.Name);
            DirectoryInfo configDir = null;
            // Failure to create the cache directory is logged, and construction continues.
            try
            {
                configDir = new FileInfo(m_CachedRemoteConfigFilePath).Directory;
                if (configDir != null && !configDir.Exists)
                {
                    configDir.Create();
                }
            }
            catch (Exception ex)
            {
                m_Logger.LogError(ex, "Unable to create config directory {configDir?.FullName}. Exception: {Exception}", configDir?.FullName ?? "UNKNOWN", ex);
            }

            // A value in TimeSpan text form, such as "00:30:00" for thirty minutes, replaces the
            // one-hour default.
            if (TryGetConfiguration<string>(ConfigurationPollingPeriodJsonPropertyName, out var timerPeriodValue) &&
                TimeSpan.TryParse(timerPeriodValue, out m_TimerPeriod))
            {
                m_Logger.LogInformation("Configuration polling period is set manually to: \"{TimerPeriod:g}\"", m_TimerPeriod);
            }

            if (!fileSystem.FileExists(m_CachedRemoteConfigFilePath))
            {
                if (m_CurrentEnvironmentInfo.Name == "production")
                {
                    // In production the task is not awaited, so the constructor returns while the
                    // first download runs.
                    DownloadAndLoadRemoteConfigAsync();
                }
                else
                {
                    // Outside production the constructor blocks until the download finishes and
                    // the reload wait ends or times out.
                    DownloadAndLoadRemoteConfigAsync().Wait();
                }
            }

            // The loop starts last, after the polling period has been settled above.
            m_PollingLoop = PollingTimerAsync();
        }

        /// <summary>
        /// Cancelling stops the timer wait and any download or reload wait in progress; Wait then
        /// blocks until the loop task has ended.
        /// </summary>
        public void Dispose()
        {
            m_CancellationTokenSource?.Cancel();
            m_PollingLoop?.Wait();
        }

        async Task PollingTimerAsync()
        {
            // The first run is delayed by one polling period to allow the server time to
            // connect before the services config is requested.
            try
            {
                using var timer = new PeriodicTimer(m_TimerPeriod);
                while (await timer.WaitForNextTickAsync(m_CancellationTokenSource.Token))
                {
                    // The span is only marked as failed when a download fails; successful runs
                    // leave it at its default result.
                    using var downloadSpan = LicensingClientAnalytics.BackgroundProcessSpan(nameof(ServicesConfiguration), nameof(DownloadAndLoadRemoteConfigAsync));
                    var result = await DownloadAndLoadRemoteConfigAsync();
                    if(!result.Success)
                        downloadSpan.SetExecutionResult(false, result.Error);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        async Task<Result> DownloadAndLoadRemoteConfigAsync()
        {
            // The token is taken before loading, so a reload caused by the load itself is seen
            // even if it finishes quickly.
            var changeToken = m_Config.GetReloadToken();

            // Uses the "servicesConfigBaseUrl" setting when present, otherwise the default for the
            // environment.
            var baseUrl = GetConfigurationOrDefault<Uri>(ServicesConfigBaseUrlJsonPropertyName,  GetDefaultServicesConfigBaseUri());
            await m_ClientConfigurationLoader.LoadRemoteConfigurationAsync(baseUrl, m_CurrentEnvironmentInfo.Name, m_CancellationTokenSource.Token);

            if (!changeToken.HasChanged)
            {
                var sw = Stopwatch.StartNew();
                m_Logger.LogDebug("Waiting for configuration to be reloaded");
                // Polls for up to m_DownloadTimeoutInMillisecond milliseconds, 10000 by default,
                // and stops early on cancellation.
                SpinWait.SpinUntil(() => changeToken.HasChanged || m_CancellationTokenSource.Token.IsCancellationRequested, m_DownloadTimeoutInMillisecond);

                // If cancellation ended the wait without a reload, this also reports a failure.
                if (!changeToken.HasChanged)
                {
                    // Integer division gives whole seconds: 10000 ms reads "10 seconds", and 2500
                    // ms would read "2 seconds".
                    var message = $"Unable to reload configuration within {m_DownloadTimeoutInMillisecond / 1000} seconds";
                    m_Logger.LogWarning(message);
                    return Result.Fail(message);
                }
                else
                {
                    m_Logger.LogDebug("Configuration updated in {Milliseconds} ms", sw.ElapsedMilliseconds);
                }
            }

            ConfigurationUpdated();
            return Result.Ok();
        }

        public bool TryGetConfiguration<T>(string key, out T value) 
        {
            // Binds the whole section; success means only that the bound value is not null.
            value = m_Config.GetSection(key).Get<T>();

            return value != null;
        }

        public bool TryGetUtcDateTime(string key, out DateTime value)
        {
            // A missing key gives default DateTime, which is reported as absent. Otherwise
            // ToUniversalTime converts the value, treating a value of unspecified kind as local
            // time.
            value = m_Config.GetSection(key).Get<DateTime>();

            if (value != default)
            {
                value = value.ToUniversalTime();
                return true;
            }
            else
            {
                return false;
            }
        }

        public T GetConfigurationOrDefault<T>(string key, T defaultValue)
        {
            // Converts the key's string value to T and returns defaultValue when the key is
            // missing.
            return m_Config.GetValue(key, defaultValue);
        }

        public IEnumerable<KeyValuePair<string, string>> GetConfigs()
        {
            return m_Config.AsEnumerable();
        }

        private Uri GetDefaultServicesConfigBaseUri()
        {
            // An environment extension of "china" selects the China base URL; any other extension
            // gets the standard one.
            return m_CurrentEnvironmentInfo.Extension == "china" ? k_DefaultServicesConfigBaseUri_China : k_DefaultServicesConfigBaseUri;
        }
    }
}
