/*
 * Downloads a new entitlement license file on a fixed interval and rebuilds the resolver from it.
 * Each timer run opens a resolver transaction and asks the licensing service to update the file.
 * The transaction is executed only if that update succeeded. The run then returns the configured
 * interval as the delay before the next run.
 */
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Analytics;
using Unity.Licensing.Client.Services.Helpers;
using Unity.Licensing.Client.Services.Licensing;

namespace Unity.Licensing.Client.Services;

/// <inheritdoc cref="ILicensePeriodicUpdateService"/>
public sealed class LicensePeriodicUpdateService : ILicensePeriodicUpdateService
{
    private const string k_ProductName = nameof(LicensePeriodicUpdateService);

    private readonly ILogger<LicensePeriodicUpdateService> m_Logger;
    private readonly LicensingClientConfiguration m_Configuration;
    private readonly IGenesisLicensingService m_GenesisLicensingService;
    private readonly IEntitlementResolverProvider m_EntitlementResolverProvider;
    private readonly AsyncTimer m_UpdateTimer;

    public LicensePeriodicUpdateService(
        ILogger<LicensePeriodicUpdateService> logger,
        LicensingClientConfiguration configuration,
        IGenesisLicensingService genesisLicensingService,
        IEntitlementResolverProvider entitlementResolverProvider)
    {
        m_Logger = logger;
        m_Configuration = configuration;
        m_GenesisLicensingService = genesisLicensingService;
        m_EntitlementResolverProvider = entitlementResolverProvider;
        m_UpdateTimer = new AsyncTimer(UpdateLicense);
    }

    /// <summary>
    /// Starts updating the entitlement license file every <see cref="LicensingClientConfiguration.LicenseUpdateIntervalMinutes"/>.
    /// </summary>
    public void StartLicenseWatch()
    {
        var interval = m_Configuration.LicenseUpdateIntervalMinutes;
        m_Logger.LogInformation("Entitlement license will be updated every {UpdateInterval}", interval);
        // The interval is a TimeSpan used as the first delay. Each run returns it again, so runs
        // are spaced by that interval whatever their outcome.
        m_UpdateTimer.Start(interval);
    }

    internal async Task<TimeSpan> UpdateLicense(CancellationToken cancellationToken)
    {
        using var span = LicensingClientAnalytics.BackgroundProcessSpan(k_ProductName, nameof(UpdateLicense));
        try
        {
            // The transaction is opened before the download and held across the await. When the
            // download fails it is disposed without Execute, so the resolver keeps its current
            // licenses.
            using var transaction = m_EntitlementResolverProvider.BeginTransaction(updateResolverSource: UpdateResolverSource.UpdateLicenseOperation);
            var result = await m_GenesisLicensingService.UpdateEntitlementLicenseFile();
            span.SetExecutionResult(result);
            if (result.Success)
            {
                var updateResolverResult = transaction.Execute();
                if (!updateResolverResult.Success)
                {
                    m_Logger.LogError("Unable to update licensing resolver. Details: {Error}", updateResolverResult.Error);
                }
            }
            else
            {
                m_Logger.LogWarning("Periodic entitlement license update failed. [Code: {Code}] {Error}", result.Code, result.Error);
            }
        }
        catch (Exception e)
        {
            m_Logger.LogError(e, "An error occurred during the periodic entitlement license update: {Message}", e.Message);
            // The exception is logged and recorded on the analytics span as a failure; the method
            // still returns the interval instead of throwing.
            span.SetExecutionResult(isSuccess: false, e.Message);
        }

        return m_Configuration.LicenseUpdateIntervalMinutes;
    }

    public void Dispose()
    {
        m_UpdateTimer.Dispose();
    }
}
