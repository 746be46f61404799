/*
 * Declares where the package access control list comes from: the copy bundled with the client, the
 * local copy, a remote one found or fetched from a given URI, or the one with the highest
 * revision. TryInitialize reports failure through its out message.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Unity.Licensing.EntitlementResolver.Package.Xml.Schema;

namespace Unity.Licensing.Client.Services.Package
{
    /// <summary>
    /// Gives the package access control list (PACL): bundled, local copy or downloaded.
    /// </summary>
    public interface IPackageService : IDisposable
    {
        bool TryInitialize(out string errorMessage);

        PackageAccessControlList GetPaclWithHighestRevision();

        PackageAccessControlList GetBundledPackageAccessControlList();

        PackageAccessControlList GetLocalPackageAccessControlList();

        Task<PackageAccessControlList> FindRemotePackageAccessControlList(CancellationToken cancellation, bool isCustomer = false);

        Task<PackageAccessControlList> GetRemotePackageAccessControlList(Uri remoteUri, CancellationToken cancellation, bool disableCache = false);
    }
}
