/*
 * Keeps the "optOutAnalyticsCache" config value in step with the opt-out status fetched from the
 * provider, on a repeating timer. Start builds an AsyncTimer around SyncOptOutConfig with a zero
 * due time. Each run fetches the status and, on success, writes and saves it through the config
 * file updater. Failures at either step are only logged as warnings. The run still returns the
 * 60-minute period.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using System.Threading;

namespace Unity.Licensing.Client.Services.Analytics
{
    using Infrastructure = Unity.Licensing.Infrastructure;
    /// <inheritdoc cref="IOptOutConfigPeriodicUpdateService"/>
    public sealed class OptOutConfigPeriodicUpdateService : IOptOutConfigPeriodicUpdateService, IDisposable
    {
        private readonly ILogger<OptOutConfigPeriodicUpdateService> m_Logger;
        private readonly IOptOutStatusProvider m_OptOutStatusProvider;
        private AsyncTimer m_OptOutSyncTimer;
        private Configuration.IConfigFileUpdater m_ConfigFileUpdater;

        /// <summary>
        /// A zero due time asks for the first sync as soon as Start is called.
        /// </summary>
        private TimeSpan m_DueTime = TimeSpan.Zero;
        /// <summary>
        /// This period is returned from every sync, whether it succeeded or failed.
        /// </summary>
        private TimeSpan m_UpdatePeriod = TimeSpan.FromMinutes(60);


        /// <inheritdoc cref="IOptOutConfigPeriodicUpdateService"/>
        public OptOutConfigPeriodicUpdateService(ILogger<OptOutConfigPeriodicUpdateService> logger, IOptOutStatusProvider optOutStatusProvider, Configuration.IConfigFileUpdater configFileUpdater)
        {
            m_Logger = logger;
            m_OptOutStatusProvider = optOutStatusProvider;
            m_ConfigFileUpdater = configFileUpdater;
        }

        /// <inheritdoc/>
        public void Start()
        {
            // The timer exists only after Start, so the null-conditional in Dispose covers
            // disposal before Start.
            m_OptOutSyncTimer = new AsyncTimer(SyncOptOutConfig);
            m_OptOutSyncTimer.Start(m_DueTime);
        }

        internal async Task<TimeSpan> SyncOptOutConfig(CancellationToken cancellationToken)
        {
            m_Logger.LogInformation("Syncing OptOut status...");

            var result = await m_OptOutStatusProvider.GetOptOutStatus();
            // When the fetch fails, the config is not touched, and the previously saved value
            // stays in place.
            if (result.Success)
            {
                var updateResult = UpdateConfig(result.Value);
                if (updateResult.Success)
                {
                    m_Logger.LogInformation("Successfully set OptOut config value to {OptOutValue}", result.Value);
                }
                else
                {
                    m_Logger.LogWarning("Failed to set OptOut status. {Error}", updateResult.Error);
                }
            }
            else
            {
                m_Logger.LogWarning("Failed to get OptOut status. {Error}", result.Error);
            }

            // Return the next time this will run
            return m_UpdatePeriod;
        }

        private Infrastructure.Result UpdateConfig(bool optOutStatus)
        {
            try
            {
                // TrySave returns false with an error message; that message becomes the failed
                // Result logged by SyncOptOutConfig.
                if (!m_ConfigFileUpdater.AddOrUpdate("optOutAnalyticsCache", optOutStatus).TrySave(out var error))
                    return Infrastructure.Result.Fail(error);

                return Infrastructure.Result.Ok();
            }
            catch (Exception ex)
            {
                // Exceptions from the updater or the save become a failed Result, so
                // SyncOptOutConfig logs a warning instead of throwing out of the timer callback.
                return Infrastructure.Result.Fail("An unexpected error has occurred while updating OptOut config. " +
                                                   $"Message: {ex.Message}");
            }
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            // This disposes only the timer; the injected logger, provider and updater are left to
            // their owner.
            m_OptOutSyncTimer?.Dispose();
        }
    }
}
