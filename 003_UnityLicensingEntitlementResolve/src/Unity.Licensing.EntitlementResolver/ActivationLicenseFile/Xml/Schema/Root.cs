using System.Xml.Serialization;

namespace Unity.Licensing.EntitlementResolver.ActivationLicenseFile.Xml.Schema;

/// <summary>
/// The document element of an activation request (.alf).
/// </summary>
[XmlRoot("root")]
public class Root
{
    public License License { get; set; }
    public SystemInfo SystemInfo { get; set; }
    public StringValue TimeStamp { get; set; }
    public StringValue TimeStamp2 { get; set; }
}
