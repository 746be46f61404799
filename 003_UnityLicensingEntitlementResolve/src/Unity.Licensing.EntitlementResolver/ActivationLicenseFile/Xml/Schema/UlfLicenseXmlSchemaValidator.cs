using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Unity.Licensing.EntitlementResolver.ActivationLicenseFile.Xml.Schema;

/// <summary>
/// Checks a ULF document (see <see cref="UlfLicenseXml"/>) against the schema of <see cref="UlfLicenseXml"/>
/// and its signature of the License element against the licence certificate.
/// </summary>
public class UlfLicenseXmlSchemaValidator
{
    private static readonly Lazy<XmlSchemaSet> s_Schemas = new(() => CreateSchemas(typeof(UlfLicenseXml)));

    private readonly X509Certificate2 m_Certificate;

    public UlfLicenseXmlSchemaValidator(X509Certificate2 certificate)
    {
        m_Certificate = certificate;
    }

    /// <exception cref="XmlSchemaValidationException">The document does not match the schema.</exception>
    /// <exception cref="InvalidDataException">The signature is missing or does not verify against the certificate.</exception>
    /// <remarks>The signature is always checked: there is no unsigned mode, whatever <paramref name="requireSignature"/> says.</remarks>
    public void Validate(XmlDocument document, bool requireSignature, bool validateSchema)
    {
        if (validateSchema)
        {
            document.Schemas = s_Schemas.Value;
            document.Validate(null);
        }

        var signatures = document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
        var license = document.DocumentElement?["License"];
        if (signatures.Count != 1 || license == null || m_Certificate == null)
        {
            throw new InvalidDataException("The ULF licence is not signed or there is no certificate to verify it.");
        }

        var signedXml = new SignedXml(document);
        signedXml.LoadXml((XmlElement)signatures[0]);
        if (signedXml.SignedInfo.References.Count != 1
            || ((Reference)signedXml.SignedInfo.References[0]).Uri != "#" + license.GetAttribute("id")
            || !signedXml.CheckSignature(m_Certificate, true))
        {
            throw new InvalidDataException("The signature of the ULF licence could not be verified.");
        }
    }

    private static XmlSchemaSet CreateSchemas(Type type)
    {
        var schemas = new XmlSchemas();
        new XmlSchemaExporter(schemas).ExportTypeMapping(new XmlReflectionImporter().ImportTypeMapping(type));
        var set = new XmlSchemaSet();
        foreach (XmlSchema schema in schemas)
        {
            // The content of the Signature element is checked by SignedXml, not by the schema.
            foreach (var any in schema.Items.OfType<XmlSchemaElement>()
                         .Select(element => (element.SchemaType as XmlSchemaComplexType)?.Particle as XmlSchemaSequence)
                         .Where(sequence => sequence != null)
                         .SelectMany(sequence => sequence.Items.OfType<XmlSchemaAny>()))
            {
                any.ProcessContents = XmlSchemaContentProcessing.Lax;
            }

            set.Add(schema);
        }

        set.Compile();
        return set;
    }
}
