/*
 * Stands in for the package enforcer when enforcement is off. It takes the same constructor
 * arguments but ignores them, reports itself as not initialized and treats every package as
 * unlicensed, while start, stop and dispose do nothing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Unity.Licensing.Client.Services.Package
{
    /// <inheritdoc cref="IPackageEnforcer"/>
    /// <summary>
    /// A Noop implementation of the <see cref="IPackageEnforcer"/> interface.
    /// </summary>
    public class NoopPackageEnforcer : IPackageEnforcer
    {
        /// <inheritdoc cref="NoopPackageEnforcer"/>
        public NoopPackageEnforcer(IPackageService packageService, PackageServiceConfiguration packageConfig)
        {
        }

        /// <inheritdoc cref="IPackageEnforcer.Dispose" />
        public void Dispose()
        {
        }

        /// <inheritdoc cref="IPackageEnforcer.IsInitialized" />
        public bool IsInitialized => false;

        /// <inheritdoc cref="IPackageEnforcer.IsPackageLicensed(string)" />
        public bool IsPackageLicensed(string? packageId)
        {
            // No package list is held, so every id, null included, is reported as unlicensed.
            return false;
        }

        /// <inheritdoc cref="IPackageEnforcer.StartPeriodicUpdates()" />
        public void StartPeriodicUpdates()
        {
        }

        /// <inheritdoc cref="IPackageEnforcer.StopPeriodicUpdates()" />
        public void StopPeriodicUpdates()
        {
        }

        /// <inheritdoc cref="IPackageEnforcer.UpdatePackageAccessControlList(CancellationToken)" />
        public Task<TimeSpan> UpdatePackageAccessControlList(CancellationToken cancellation)
        {
            // Completes at once without fetching anything and hands back Timeout.InfiniteTimeSpan
            // in place of a real update interval.
            return Task.FromResult(Timeout.InfiniteTimeSpan);
        }
    }
}
