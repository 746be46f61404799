using System.Xml.Serialization;

namespace Unity.Licensing.EntitlementResolver.ActivationLicenseFile.Xml.Schema;

/// <summary>
/// One context value of the requesting machine: <c>Type</c> is the context key, <c>Id</c> its value.
/// </summary>
public class Identifier
{
    [XmlAttribute]
    public string Type { get; set; }

    [XmlAttribute]
    public string Id { get; set; }
}
