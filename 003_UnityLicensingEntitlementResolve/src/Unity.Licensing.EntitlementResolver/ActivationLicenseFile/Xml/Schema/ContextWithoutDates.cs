using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace Unity.Licensing.EntitlementResolver.ActivationLicenseFile.Xml.Schema;

/// <summary>
/// The context of the requesting machine, without validity dates.
/// </summary>
public class ContextWithoutDates
{
    [XmlArrayItem("Identifier")]
    public Collection<Identifier> Identifiers { get; } = new();
}
