/*
 * Satisfies the package service contract without reading any file or calling any endpoint.
 * Initialization always succeeds and only writes a log line. Every lookup, whether local, bundled,
 * highest-revision or remote, yields a newly built, empty access control list, so callers never
 * receive null from it. The remote lookups complete synchronously through Task.FromResult and
 * ignore their URI, cancellation token and cache flag.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Unity.Licensing.EntitlementResolver.Package.Xml.Schema;

namespace Unity.Licensing.Client.Services.Package
{
    /// <inheritdoc cref="IPackageService"/>
    /// <summary>
    /// A Noop implementation of the <see cref="IPackageService"/>
    /// </summary>
    public sealed class NoopPackageService : IPackageService
    {
        /// <summary>
        /// Used only by TryInitialize, to record in the log that the noop service is the one in
        /// use.
        /// </summary>
        private readonly ILogger<NoopPackageService> m_Logger;

        /// <inheritdoc cref="NoopPackageService"/>
        public NoopPackageService(ILogger<NoopPackageService> logger)
        {
            m_Logger = logger;
        }

        /// <inheritdoc cref="IPackageService.Dispose" />
        public void Dispose()
        {
        }

        /// <inheritdoc cref="IPackageService.TryInitialize" />
        public bool TryInitialize(out string? errorMessage)
        {
            m_Logger.LogInformation("Initializing noop package service");
            errorMessage = null;
            // Always succeeds with a null error message, so startup code that checks the result
            // never fails on this service.
            return true;
        }

        /// <inheritdoc cref="IPackageService.GetPaclWithHighestRevision" />
        public PackageAccessControlList GetPaclWithHighestRevision()
        {
            // Each call builds a new empty instance, so changes a caller makes to one result are
            // not seen by later calls.
            return new PackageAccessControlList();
        }

        /// <inheritdoc cref="IPackageService.GetBundledPackageAccessControlList" />
        public PackageAccessControlList GetBundledPackageAccessControlList()
        {
            return new PackageAccessControlList();
        }

        /// <inheritdoc cref="IPackageService.GetLocalPackageAccessControlList" />
        public PackageAccessControlList GetLocalPackageAccessControlList()
        {
            return new PackageAccessControlList();
        }

        /// <inheritdoc cref="IPackageService.FindRemotePackageAccessControlList" />
        public Task<PackageAccessControlList> FindRemotePackageAccessControlList(
            CancellationToken cancellation, bool disableCache = false)
        {
            return Task.FromResult(new PackageAccessControlList());
        }

        /// <inheritdoc cref="IPackageService.GetRemotePackageAccessControlList" />
        public Task<PackageAccessControlList> GetRemotePackageAccessControlList(
            Uri remoteUri, CancellationToken cancellation, bool disableCache = false)
        {
            return Task.FromResult(new PackageAccessControlList());
        }
    }
}
