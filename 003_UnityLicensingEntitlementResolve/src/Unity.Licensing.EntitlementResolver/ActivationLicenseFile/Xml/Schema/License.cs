using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace Unity.Licensing.EntitlementResolver.ActivationLicenseFile.Xml.Schema;

/// <summary>
/// The <c>License</c> element of an activation request (.alf) or of a ULF licence (Unity_lic.ulf).
/// In a ULF licence this is the signed element (<c>id="Terms"</c>); <c>Serial</c>, <c>StartDate</c>, <c>StopDate</c>
/// and <c>NoHardwareCheck</c> are only present there.
/// </summary>
public class License
{
    [XmlAttribute("id")]
    public string Id { get; set; }

    [XmlArrayItem("Binding")]
    public Collection<Binding> MachineBindings { get; } = new();

    public StringValue MachineID { get; set; }
    public StringValue UnityVersion { get; set; }
    public StringValue ClientProvidedVersion { get; set; }
    public StringValue Serial { get; set; }
    public StringValue StartDate { get; set; }
    public StringValue StopDate { get; set; }
    public StringValue NoHardwareCheck { get; set; }
    public ContextWithoutDates Context { get; set; }
}
