using System.Xml.Serialization;

namespace Unity.Licensing.EntitlementResolver.ActivationLicenseFile.Xml.Schema;

/// <summary>
/// A machine binding: <c>Key</c> is the number of the legacy machine binding (context key <c>Legacy.MachineBinding{Key}</c>).
/// </summary>
public class Binding
{
    [XmlAttribute]
    public int Key { get; set; }

    [XmlAttribute]
    public string Value { get; set; }
}
