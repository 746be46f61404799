using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Unity.Licensing.EntitlementResolver.Package.Xml.Schema;

namespace Unity.Licensing.EntitlementResolver.Package.Xml;

/// <summary>
/// Checks a PACL document against the schema of <see cref="PackageAccessControlList"/>.
/// </summary>
public class PackagesXmlSchemaValidator
{
    private readonly XmlSchemaSet m_Schemas = new();

    public PackagesXmlSchemaValidator()
    {
        var schemas = new XmlSchemas();
        new XmlSchemaExporter(schemas).ExportTypeMapping(new XmlReflectionImporter().ImportTypeMapping(typeof(PackageAccessControlList)));
        foreach (XmlSchema schema in schemas)
        {
            m_Schemas.Add(schema);
        }

        m_Schemas.Compile();
    }

    /// <exception cref="XmlSchemaValidationException">The document does not match the schema.</exception>
    public void Validate(XmlDocument document)
    {
        document.Schemas = m_Schemas;
        document.Validate(null);
    }
}
