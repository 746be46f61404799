using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace Unity.Licensing.EntitlementResolver.Package.Xml.Schema;

/// <summary>
/// A package access control list (PACL): the packages that are licensed, until <see cref="Expiration"/>.
/// <code>
/// &lt;PackageAccessControlList&gt;
///   &lt;Revision&gt;3&lt;/Revision&gt;                      a newer list has a higher revision
///   &lt;Version&gt;1.0&lt;/Version&gt;
///   &lt;Expiration&gt;2030-01-01T00:00:00Z&lt;/Expiration&gt;
///   &lt;LicensedPackages&gt;&lt;Package Id="com.unity.…"/&gt;&lt;/LicensedPackages&gt;
/// &lt;/PackageAccessControlList&gt;
/// </code>
/// </summary>
[XmlRoot("PackageAccessControlList")]
public class PackageAccessControlList
{
    public ulong Revision { get; set; }

    public string Version { get; set; }

    public DateTime Expiration { get; set; }

    [XmlArrayItem("Package")]
    public Collection<Package> LicensedPackages { get; } = new();

    public bool IsExpired()
    {
        return Expiration.ToUniversalTime() < DateTime.UtcNow;
    }
}
