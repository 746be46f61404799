/*
 * Stores the values that one EntitlementGroup element of a licence was parsed into, together with
 * the licence's type, lease token, path and write time. It also derives IdentifierHash from the
 * identifier when it is built. ValidationErrors starts empty and is filled by other code, such as
 * UnityLicenseResolver adding BindingFailed.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using JetBrains.Annotations;
using Unity.Licensing.EntitlementResolver.License.Xml.Schema;

namespace Unity.Licensing.EntitlementResolver.License;

/// <summary>
/// An entitlement group read from an entitlement licence file (<see cref="UnityLicense"/>).
/// </summary>
[PublicAPI]
public class UnityLicenseEntitlementGroup : IEntitlementGroup
{
    public UnityLicenseEntitlementGroup(
        string identifier,
        string productName,
        IEnumerable<KeyValuePair<string, string>> requiredContext,
        IEnumerable<Entitlement> entitlements,
        DateTime? validFrom,
        DateTime? validTo,
        DateTime? updateDate,
        DateTime? subscriptionEndDate,
        LicenseType? licenseType,
        string leaseToken,
        string path,
        DateTime lastUpdateTime)
    {
        Identifier = identifier;
        ProductName = productName;
        // The sequences are stored as given, not copied; UnityLicense passes lists that are
        // already built.
        RequiredContext = requiredContext;
        Entitlements = entitlements;
        ValidFrom = validFrom;
        ValidTo = validTo;
        UpdateDate = updateDate;
        SubscriptionEndDate = subscriptionEndDate;
        LicenseType = licenseType;
        LeaseToken = leaseToken;
        Path = path;
        LastUpdateTime = lastUpdateTime;
        // Lowercase hex of the SHA-256 of the UTF-8 identifier, so always 64 characters; a null
        // identifier is hashed as the empty string instead of throwing.
        IdentifierHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identifier ?? string.Empty))).ToLowerInvariant();
    }

    public string Identifier { get; }
    public IEnumerable<KeyValuePair<string, string>> RequiredContext { get; }
    public DateTime? ValidFrom { get; }
    public DateTime? ValidTo { get; }
    public DateTime? UpdateDate { get; }
    public string IdentifierHash { get; }
    public string Path { get; }
    public DateTime LastUpdateTime { get; }
    public IEnumerable<Entitlement> Entitlements { get; }
    public LicenseType? LicenseType { get; }
    public string ProductName { get; }
    public DateTime? SubscriptionEndDate { get; }
    /// <summary>
    /// Each group gets its own list, so errors added to one group never show on another.
    /// </summary>
    public IList<EntitlementGroupError> ValidationErrors { get; } = new ValidationErrorList();
    public string LeaseToken { get; }
}
