/*
 * Contract for the holder of the licensing resolver. Changes go through a transaction that the
 * caller opens, executes and disposes. Subscribers to OnResolverChanged receive the list of group
 * changes together with a transaction.
 */
using Unity.Licensing.Client.Extensions;
using Unity.Licensing.Client.Services.Helpers;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.License;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Client.Services;

/// <summary>
/// Holds the resolver built from the local license files and rebuilds it through transactions.
/// </summary>
public interface IEntitlementResolverProvider
{
    IResolver Resolver { get; }

    ITransaction BeginTransaction(IEnumerable<string> licenseFiles = null, IResolver resolver = null,
        UpdateResolverSource updateResolverSource = UpdateResolverSource.Unknown, int timeInMs = 0);

    IEnumerable<IEntitlementGroup> GetAllEntitlementGroupsDetails();

    void AddLicenseFilter(Func<UnityLicense, Result> filter);

    event Action<IList<EntitlementGroupChangeDetails>, ITransaction> OnResolverChanged;
}
