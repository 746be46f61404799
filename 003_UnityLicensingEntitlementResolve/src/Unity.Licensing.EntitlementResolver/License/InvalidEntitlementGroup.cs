/*
 * Represents a licence file that could not be read as an entitlement group carrying a single
 * error, so it can be listed beside real groups; it has no entitlements, required context, dates,
 * type or hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.Annotations;
using Unity.Licensing.EntitlementResolver.License.Xml.Schema;

namespace Unity.Licensing.EntitlementResolver.License;

/// <summary>
/// Stands for a licence file that could not be read, so that it is listed with its <see cref="EntitlementGroupError"/>.
/// </summary>
[PublicAPI]
public class InvalidEntitlementGroup : IEntitlementGroup
{
    public InvalidEntitlementGroup(string path, EntitlementGroupError error)
    {
        Path = path;
        // The identifier is the bare file name, so /lic/a.xml gives "a".
        Identifier = System.IO.Path.GetFileNameWithoutExtension(path);
        // Checks existence first, so a missing file reports DateTime.MinValue rather than the
        // placeholder time File.GetLastWriteTimeUtc returns for missing files.
        LastUpdateTime = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
        // A mutable list, so callers can add further errors after the first.
        ValidationErrors = new List<EntitlementGroupError> { error };
    }

    public string Identifier { get; }
    /// <summary>
    /// Empty sequences rather than null, so callers can enumerate without null checks.
    /// </summary>
    public IEnumerable<KeyValuePair<string, string>> RequiredContext => Enumerable.Empty<KeyValuePair<string, string>>();
    public DateTime? ValidFrom => null;
    public DateTime? ValidTo => null;
    public DateTime? UpdateDate => null;
    public string IdentifierHash => null;
    public string Path { get; }
    public DateTime LastUpdateTime { get; }
    public IEnumerable<Entitlement> Entitlements => Enumerable.Empty<Entitlement>();
    public LicenseType? LicenseType => null;
    public string ProductName => null;
    public DateTime? SubscriptionEndDate => null;
    public IList<EntitlementGroupError> ValidationErrors { get; }
}
