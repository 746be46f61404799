using System.IO;
using System.Security.Cryptography.Xml;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using Unity.Licensing.EntitlementContext;

namespace Unity.Licensing.EntitlementResolver.ActivationLicenseFile.Xml.Schema;

/// <summary>
/// A ULF licence (Unity_lic.ulf), or the request for one:
/// <code>
/// &lt;root&gt;
///   &lt;License id="Terms"&gt;                       signed by the licence service
///     &lt;MachineBindings&gt;&lt;Binding Key="1" Value="…"/&gt;&lt;/MachineBindings&gt;
///     &lt;MachineID Value="…"/&gt; &lt;UnityVersion Value="…"/&gt; &lt;ClientProvidedVersion Value="…"/&gt;
///     &lt;Serial Value="…"/&gt; &lt;StartDate Value="2026-01-01T00:00:00Z"/&gt; &lt;StopDate Value=""/&gt; &lt;NoHardwareCheck Value="false"/&gt;
///   &lt;/License&gt;
///   &lt;SystemInfo&gt;…&lt;/SystemInfo&gt;                  not signed, set by the client
///   &lt;TimeStamp Value="…"/&gt; &lt;TimeStamp2 Value="…"/&gt;  not signed, encrypted by the client
///   &lt;Signature xmlns="http://www.w3.org/2000/09/xmldsig#"&gt;…&lt;Reference URI="#Terms"&gt;…&lt;/Signature&gt;
/// &lt;/root&gt;
/// </code>
/// An empty StopDate means no end. A licence read from a signed file keeps its signed License element and
/// signature as read, so that it still verifies after it is saved again.
/// </summary>
[XmlRoot("root")]
public class UlfLicenseXml : Root
{
    [XmlIgnore]
    internal XmlElement SignedLicense { get; set; }

    [XmlAnyElement("Signature", Namespace = SignedXml.XmlDsigNamespaceUrl)]
    public XmlElement Signature { get; set; }

    public void SetSystemInfo(IContextProvider ctx, string userName, string unityVersion)
    {
        SystemInfo = new SystemInfo
        {
            ProductName = "Unity",
            ProductVersion = unityVersion,
            ComputerModel = ctx.GetValueOrNull("DeviceModel"),
            IsoCode = ctx.GetValueOrNull("SystemLanguageISO"),
            ComputerName = ctx.GetValueOrNull("DeviceName"),
            OperatingSystem = ctx.GetValueOrNull("OperatingSystem"),
            ProcessorCount = ctx.GetValueOrNull("ProcessorCount"),
            ProcessorType = ctx.GetValueOrNull("ProcessorType"),
            UserName = userName,
            OperatingSystemNumeric = ctx.GetValueOrNull("OperatingSystemNumeric"),
            PhysicalMemoryMB = ctx.GetValueOrNull("PhysicalMemoryMB")
        };
    }

    public XmlDocument ToXmlDocument()
    {
        var namespaces = new XmlSerializerNamespaces();
        namespaces.Add(string.Empty, string.Empty);

        var text = new StringWriter();
        using (var writer = XmlWriter.Create(text, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true }))
        {
            new XmlSerializer(typeof(UlfLicenseXml)).Serialize(writer, this, namespaces);
        }

        var document = new XmlDocument { PreserveWhitespace = true };
        document.LoadXml(text.ToString());
        if (SignedLicense != null)
        {
            var root = document.DocumentElement;
            root.ReplaceChild(document.ImportNode(SignedLicense, true), root["License"]);
            root.ReplaceChild(document.ImportNode(Signature, true), root["Signature", SignedXml.XmlDsigNamespaceUrl]);
        }

        return document;
    }

    public async Task Save(Stream destination)
    {
        using var buffer = new MemoryStream();
        ToXmlDocument().Save(buffer);
        buffer.Position = 0;
        await buffer.CopyToAsync(destination);
    }
}
