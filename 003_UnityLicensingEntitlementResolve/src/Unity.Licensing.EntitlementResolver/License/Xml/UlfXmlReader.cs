using System.IO;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Serialization;
using Unity.Licensing.EntitlementResolver.ActivationLicenseFile.Xml.Schema;

namespace Unity.Licensing.EntitlementResolver.License.Xml;

/// <summary>
/// Reads a ULF licence (see <see cref="UlfLicenseXml"/>) after checking it with a <see cref="UlfLicenseXmlSchemaValidator"/>.
/// </summary>
public class UlfXmlReader
{
    private static readonly XmlSerializer s_Serializer = new(typeof(UlfLicenseXml));

    private readonly UlfLicenseXmlSchemaValidator m_Validator;

    public UlfXmlReader(UlfLicenseXmlSchemaValidator validator)
    {
        m_Validator = validator;
    }

    /// <exception cref="XmlException">The stream is not well-formed XML.</exception>
    /// <exception cref="InvalidDataException">The signature is missing or does not verify.</exception>
    public UlfLicenseXml Read(Stream stream, bool requireSignature, bool validateSchema)
    {
        var document = new XmlDocument { PreserveWhitespace = true };
        using (var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit }))
        {
            document.Load(reader);
        }

        m_Validator.Validate(document, requireSignature, validateSchema);

        var license = (UlfLicenseXml)s_Serializer.Deserialize(new XmlNodeReader(document));
        if (license.Signature != null)
        {
            license.SignedLicense = document.DocumentElement["License"];
            license.Signature = document.DocumentElement["Signature", SignedXml.XmlDsigNamespaceUrl];
        }

        return license;
    }
}
