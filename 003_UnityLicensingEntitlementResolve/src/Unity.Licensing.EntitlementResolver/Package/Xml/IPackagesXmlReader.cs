using System.IO;
using Unity.Licensing.EntitlementResolver.Package.Xml.Schema;

namespace Unity.Licensing.EntitlementResolver.Package.Xml;

/// <summary>
/// Reads a <see cref="PackageAccessControlList"/>.
/// </summary>
public interface IPackagesXmlReader
{
    /// <param name="stream">The PACL document.</param>
    /// <param name="canBeExpired">Whether an expired list is accepted.</param>
    /// <param name="disableValidation">Whether a list that does not match the schema is accepted as far as it can be read.</param>
    PackageAccessControlList Read(Stream stream, bool canBeExpired, bool disableValidation);
}
