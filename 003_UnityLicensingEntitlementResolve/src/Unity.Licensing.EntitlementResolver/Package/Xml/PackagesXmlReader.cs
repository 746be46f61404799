/*
 * Loads a package access control list from a stream, optionally checks it against the schema,
 * deserializes it, and rejects an expired list unless the caller allows expiry.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Unity.Licensing.EntitlementResolver.Package.Xml.Schema;

namespace Unity.Licensing.EntitlementResolver.Package.Xml;

/// <inheritdoc />
public class PackagesXmlReader : IPackagesXmlReader
{
    /// <summary>
    /// Built once and shared by every reader, because constructing an XmlSerializer generates
    /// serialization code.
    /// </summary>
    private static readonly XmlSerializer s_Serializer = new(typeof(PackageAccessControlList));

    private readonly PackagesXmlSchemaValidator m_Validator;

    public PackagesXmlReader(PackagesXmlSchemaValidator validator)
    {
        m_Validator = validator;
    }

    /// <exception cref="XmlException">The stream is not well-formed XML.</exception>
    /// <exception cref="System.Xml.Schema.XmlSchemaValidationException">The list does not match the schema.</exception>
    /// <exception cref="InvalidDataException">The list is expired and <paramref name="canBeExpired"/> is false.</exception>
    public PackageAccessControlList Read(Stream stream, bool canBeExpired, bool disableValidation)
    {
        // Loading into a document first lets the same tree be schema-checked and then
        // deserialized.
        var document = new XmlDocument();
        using (var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit }))
        {
            document.Load(reader);
        }

        // With disableValidation true, the document is deserialized with no schema check at all.
        if (!disableValidation)
        {
            m_Validator.Validate(document);
        }

        var packageAccessControlList = (PackageAccessControlList)s_Serializer.Deserialize(new XmlNodeReader(document));
        // Expiry is checked only after deserializing, through IsExpired against the current UTC
        // time; with canBeExpired true, an expired list is returned unchanged.
        if (!canBeExpired && packageAccessControlList.IsExpired())
        {
            throw new InvalidDataException($"The package access control list expired on {packageAccessControlList.Expiration:O}.");
        }

        return packageAccessControlList;
    }
}
