using System;
using System.Threading;
using System.Threading.Tasks;

namespace Unity.Licensing.Client.Services.Package
{
    /// <summary>
    /// Tells whether a package is licensed, from the package access control list it keeps up to date.
    /// </summary>
    public interface IPackageEnforcer : IDisposable
    {
        bool IsInitialized { get; }

        bool IsPackageLicensed(string packageId);

        void StartPeriodicUpdates();

        void StopPeriodicUpdates();

        Task<TimeSpan> UpdatePackageAccessControlList(CancellationToken cancellation);
    }
}
