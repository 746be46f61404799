using System.Xml.Serialization;

namespace Unity.Licensing.EntitlementResolver.ActivationLicenseFile.Xml.Schema;

/// <summary>
/// A single value written as <c>&lt;Name Value="…"/&gt;</c>.
/// </summary>
public class StringValue
{
    [XmlAttribute]
    public string Value { get; set; }
}
