using System.Xml.Serialization;

namespace Unity.Licensing.EntitlementResolver.Package.Xml.Schema;

/// <summary>
/// A licensed package, written as <c>&lt;Package Id="com.unity.…"/&gt;</c>.
/// </summary>
public class Package
{
    [XmlAttribute]
    public string Id { get; set; }
}
