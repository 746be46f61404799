/*
 * Turns a ULF licence into an entitlement group. The licence's serial becomes the identifier. Its
 * required context and dates are copied across, and its file path and that file's last write time
 * record when it changed. The group holds no entitlements and no update date, its type is always
 * ULF and its product name is always Unity.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using JetBrains.Annotations;
using Unity.Licensing.EntitlementResolver.License;
using Unity.Licensing.EntitlementResolver.License.Xml.Schema;

namespace Unity.Licensing.EntitlementResolver.Ulf;

/// <summary>
/// The entitlement group of a <see cref="UlfLicense"/>: identified by its serial, bound to the licence's legacy machine
/// bindings, valid from its start date to the end of its grace period.
/// </summary>
[PublicAPI]
public class UlfLicenseEntitlementGroup : IEntitlementGroup
{
    public UlfLicenseEntitlementGroup(UlfLicense license)
    {
        Identifier = license.SerialRaw;
        // Lowercase hex SHA-256 of the UTF-8 bytes of the serial. A null serial is hashed as an
        // empty string, so the hash is never null.
        IdentifierHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Identifier ?? string.Empty))).ToLowerInvariant();
        RequiredContext = license.RequiredContext;
        ValidFrom = license.StartDate;
        ValidTo = license.EndOfGracePeriod;
        SubscriptionEndDate = license.StopDate;
        Path = license.Path;
        // Without a path there is no file to read, so the update time falls back to
        // DateTime.MinValue.
        LastUpdateTime = Path == null ? DateTime.MinValue : File.GetLastWriteTimeUtc(Path);
    }

    public string Identifier { get; }
    public IEnumerable<KeyValuePair<string, string>> RequiredContext { get; }
    public DateTime? ValidFrom { get; }
    public DateTime? ValidTo { get; }
    public DateTime? UpdateDate => null;
    public string IdentifierHash { get; }
    public string Path { get; }
    public DateTime LastUpdateTime { get; }
    public IEnumerable<Entitlement> Entitlements { get; } = Enumerable.Empty<Entitlement>();
    public LicenseType? LicenseType => License.Xml.Schema.LicenseType.ULF;
    public string ProductName => "Unity";
    public DateTime? SubscriptionEndDate { get; }
    /// <summary>
    /// Because this is a ValidationErrorList, an error added again by repeated validation is stored
    /// once.
    /// </summary>
    public IList<EntitlementGroupError> ValidationErrors { get; } = new ValidationErrorList();
}
