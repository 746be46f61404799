/*
 * Decides whether a package id is licensed by holding the ids from a package access control list
 * (PACL) in a set guarded by a reader-writer lock. The constructor seeds the set from the
 * service's highest-revision PACL. After that, UpdatePackageAccessControlList, driven by the
 * AsyncTimer that StartPeriodicUpdates starts, fetches a remote PACL with retries and swaps in
 * either its ids or the bundled ones. IsPackageLicensed reads under the read lock while the swap
 * happens under the write lock, so a lookup sees either the old set or the new one. The enforcer
 * disposes the package service, the timer and the lock it holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Unity.Licensing.Client.Analytics;
using Microsoft.Extensions.Logging;
using Polly;
using Unity.Licensing.EntitlementResolver.Package.Xml.Schema;

// ReSharper disable ConvertToAutoPropertyWithPrivateSetter
// ReSharper disable ConvertToAutoPropertyWhenPossible

namespace Unity.Licensing.Client.Services.Package
{
    /// <inheritdoc cref="IPackageEnforcer"/>
    public sealed class PackageEnforcer : IPackageEnforcer
    {
        private readonly ILogger<PackageEnforcer> m_Logger;
        private readonly IPackageService m_PackageService;
        private readonly PackageServiceConfiguration m_PackageServiceConfiguration;
        /// <summary>
        /// Wraps UpdatePackageAccessControlList; it is started, restarted and stopped through
        /// StartPeriodicUpdates and StopPeriodicUpdates.
        /// </summary>
        private readonly AsyncTimer m_RemotePackagesTimer;

        private readonly ReaderWriterLockSlim m_Lock;

        /// <summary>
        /// Replaced as a whole rather than edited in place; after the constructor, every assignment
        /// happens under the write lock.
        /// </summary>
        private ISet<string> m_LicensedPackages;

        /// <summary>
        /// Observable Package Enforcer
        /// </summary>
        public PackageEnforcer(
            ILogger<PackageEnforcer> logger,
            IPackageService packageService,
            PackageServiceConfiguration packageServiceConfiguration)
        {
            m_Logger = logger;
            m_PackageService = packageService ?? throw new ArgumentNullException(nameof(packageService));
            m_PackageServiceConfiguration = packageServiceConfiguration ??
                throw new ArgumentNullException(nameof(packageServiceConfiguration));
            m_RemotePackagesTimer = new AsyncTimer(UpdatePackageAccessControlList);
            m_Lock = new ReaderWriterLockSlim();
            var pacl = m_PackageService.GetPaclWithHighestRevision();
            // Tolerates null at every step: a null PACL or a null package list leaves an empty
            // set, which keeps IsInitialized false until an update loads packages.
            m_LicensedPackages = pacl?.LicensedPackages?.Select(p => p.Id)?.ToHashSet() ?? new HashSet<string>();
        }

        /// <inheritdoc cref="IPackageEnforcer.Dispose" />
        public void Dispose()
        {
            // The timer is stopped before the service and the lock it uses are disposed.
            StopPeriodicUpdates();
            m_PackageService?.Dispose();
            m_RemotePackagesTimer?.Dispose();
            m_Lock?.Dispose();
        }

        /// <inheritdoc cref="IPackageEnforcer.IsInitialized" />
        public bool IsInitialized => m_LicensedPackages.Count > 0 ;

        /// <inheritdoc cref="IPackageEnforcer.IsPackageLicensed" />
        public bool IsPackageLicensed(string? packageId)
        {
            try
            {
                m_Lock.EnterReadLock();
                // The set comes from ToHashSet with the default string comparer, so ids must match
                // exactly, case included; a null id returns false.
                return m_LicensedPackages.Contains(packageId);
            }
            finally
            {
                m_Lock.ExitReadLock();
            }
        }

        /// <inheritdoc cref="IPackageEnforcer.StartPeriodicUpdates" />
        public void StartPeriodicUpdates()
        {
            // Calling this while the timer runs restarts it rather than starting a second one.
            if (m_RemotePackagesTimer.State == AsyncTimer.TimerState.Started)
            {
                m_RemotePackagesTimer.Restart();
            }
            else
            {
                m_RemotePackagesTimer.Start();
            }
        }

        /// <inheritdoc cref="IPackageEnforcer.StopPeriodicUpdates" />
        public void StopPeriodicUpdates()
        {
            m_RemotePackagesTimer.Stop();
        }

        /// <inheritdoc cref="IPackageEnforcer.UpdatePackageAccessControlList" />
        public async Task<TimeSpan> UpdatePackageAccessControlList(CancellationToken cancellation)
        {
            m_Logger.LogInformation("Trying to update PACL ...");

            using var analyticsSpan = LicensingClientAnalytics.BackgroundProcessSpan(
                nameof(PackageEnforcer), nameof(UpdatePackageAccessControlList));

            // This interval is returned on every path, success or failure, so after the Polly
            // retries are spent the next try comes only at the normal cadence.
            var nextUpdate = m_PackageServiceConfiguration.PackageAccessControlListUpdateInterval;
            var packageAclFetchingUrls = m_PackageServiceConfiguration.GetPackageAccessControlListFetchingUrls();

            // With no URLs configured, nothing is fetched and no retries are made; the error is
            // recorded on the analytics span.
            if (!packageAclFetchingUrls.Any())
            {
                var errorMessage = $"Failed to update PACL. No endpoint is configured. " +
                    $"Will retry in {nextUpdate.TotalHours:F2} hours.";

                m_Logger.LogError(errorMessage);

                // ReSharper disable once SimplifyStringToBoolCall
                analyticsSpan.SetExecutionResult(false, errorMessage, 1000);

                // we should continue after the default-update interval,
                // hoping the configuration change after that
                return nextUpdate;
            }

            // A cancelled run returns before the retry policy is built, leaving the current set
            // untouched.
            if (cancellation.IsCancellationRequested)
            {
                return nextUpdate;
            }

            // Shared by the retry callback and the success log. It counts failed attempts, then
            // adds one for the success: two failures followed by a success logs 3 attempts.
            var retries = 0;
            var totalRetries = m_PackageServiceConfiguration.PackageAccessControlListUpdateRetryCount;
            // Retries on any exception up to the configured count. The wait is 0.6 * 2^attempt - 1
            // minutes, and Polly numbers retries from 1, giving 0.2, 1.4, 3.8 and then 8.6
            // minutes.
            var retryPolicy = Policy
                .Handle<Exception>()
                .WaitAndRetryAsync(
                    totalRetries,
                    attempt => TimeSpan.FromMinutes(0.6 * Math.Pow(2, attempt) - 1),
                    (_, calculatedWaitDuration) =>
                    {
                        var errorMessage = $"Failed to update PACL (attempt {++retries}/{totalRetries}. " +
                            $"Will retry in {calculatedWaitDuration.TotalMinutes:F2} minutes.";
                        m_Logger.LogError(errorMessage);
                        // ReSharper disable once SimplifyStringToBoolCall
                        analyticsSpan.SetExecutionResult(false, errorMessage, 1000);
                    });

            try
            {
                PackageAccessControlList? remotePacl = null;

                await retryPolicy.ExecuteAsync(
                    async token =>
                {
                    // URLs are tried in configured order and the first non-null result wins. An
                    // exception from one URL ends the attempt without trying the rest, and the
                    // policy retries from the first URL.
                    foreach (var url in packageAclFetchingUrls)
                    {
                        remotePacl = await m_PackageService
                            .GetRemotePackageAccessControlList(url, token)
                            .ConfigureAwait(false);

                        if (remotePacl != null)
                        {
                            break;
                        }
                    }

                    if (remotePacl == null)
                    {
                        // Turns "every URL returned null" into an exception so the policy counts
                        // it as a failed attempt.
                        throw new Exception($"Failed to update PACL file.");
                    }

                    m_Logger.LogInformation(
                        "Successfully updated PACL file after {Retries} attempt(s). " +
                        "Next update in {NextUpdatelHours:F2} hours.", ++retries, nextUpdate.TotalHours);

                    try
                    {
                        m_Lock.EnterWriteLock();

                        // The remote list is taken only when its revision is strictly higher than
                        // the bundled one. For example, with bundled revision 5 and remote
                        // revision 5 the bundled ids are loaded.
                        var bundled = m_PackageService.GetBundledPackageAccessControlList();

                        // use bundle overall PACL file revision must be lower than the local one
                        if (remotePacl.Revision > bundled.Revision)
                        {
                            // An expired remote PACL is still loaded; expiry only produces a
                            // warning.
                            if (remotePacl.IsExpired())
                            {
                                m_Logger.LogWarning(
                                    "Remote PACL is expired, expiration: \"{Expiration:O}\"", remotePacl.Expiration);
                            }

                            m_Logger.LogInformation(
                                "Loading remote PACL, revision: {Revision}, version: {Version}",
                                remotePacl.Revision,
                                remotePacl.Version);

                            // Returning here leaves only the lambda; the finally block still
                            // releases the write lock.
                            m_LicensedPackages = remotePacl.LicensedPackages.Select(p => p.Id).ToHashSet();
                            return;
                        }

                        m_Logger.LogWarning(
                            "The bundled PACL revision({bundled.Revision}) " +
                            "is greater-equal than the remote one ({remotePacl.Revision}). " +
                            "Loading bundled ACL.",
                            bundled.Revision,
                            remotePacl.Revision);

                        // load the bundled version of the PACL file
                        m_LicensedPackages = bundled.LicensedPackages.Select(p => p.Id).ToHashSet();
                    }
                    finally
                    {
                        m_Lock.ExitWriteLock();
                    }
                }, cancellation);
            }
            catch (Exception ex)
            {
                // Reached once the policy gives up. The previously loaded set stays in place, and
                // the method still returns the normal interval.
                var errorMessage = $"Failed to update PACL file after {retries} tries. " +
                    $"Will retry in {nextUpdate.TotalHours:F2} hours.";
                m_Logger.LogError(ex, errorMessage);

                // ReSharper disable once SimplifyStringToBoolCall
                analyticsSpan.SetExecutionResult(false, errorMessage, 1000);
            }

            return nextUpdate;

        }
    }
}
