using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Unity.Licensing.EntitlementResolver.ActivationLicenseFile.Xml.Schema;

/// <summary>
/// Checks the signature of the License element of a ULF document (see <see cref="UlfLicenseXml"/>) against the licence certificate.
/// </summary>
public class UlfLicenseXmlSchemaValidator
{
    private readonly X509Certificate2 m_Certificate;

    public UlfLicenseXmlSchemaValidator(X509Certificate2 certificate)
    {
        m_Certificate = certificate;
    }

    /// <exception cref="InvalidDataException">The signature is missing or does not verify against the certificate.</exception>
    /// <remarks>The signature is always checked: there is no unsigned mode, whatever <paramref name="requireSignature"/> says.
    /// <paramref name="validateSchema"/> is ignored as well: every caller reads without schema validation.</remarks>
    public void Validate(XmlDocument document, bool requireSignature, bool validateSchema)
    {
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
}
