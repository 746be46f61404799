using System.Xml;
using Unity.Licensing.EntitlementResolver.ActivationLicenseFile.Xml.Schema;
using Unity.Licensing.EntitlementResolver.Xml;
using Unity.Licensing.Infrastructure;
using Xunit;

namespace Unity.Licensing.Client.Tests.LicenseFiles
{
    public class ActivationFileXmlTests
    {
        // The .alf request as XmlLicenseActivationRequestGenerator builds it and XmlUtils writes it.
        [Fact]
        public void ConvertToXmlDoc_WritesTheRequestFields()
        {
            var request = new Root
            {
                License = new License { MachineID = new StringValue { Value = "machine-id" }, Context = new ContextWithoutDates() },
                SystemInfo = new SystemInfo { ProductName = "Unity", ProductVersion = "6000.0", UserName = "user", PhysicalMemoryMB = "2048" }
            };
            request.License.Context.Identifiers.AddRange(new[] { new Identifier { Type = "DeviceName", Id = "host" } });

            var document = XmlUtils.ConvertToXmlDoc(request);

            Assert.Equal("machine-id", Value(document, "/root/License/MachineID/@Value"));
            Assert.Equal("host", Value(document, "/root/License/Context/Identifiers/Identifier[@Type='DeviceName']/@Id"));
            Assert.Equal("Unity", Value(document, "/root/SystemInfo/ProductName"));
            Assert.Equal("6000.0", Value(document, "/root/SystemInfo/ProductVersion"));
            Assert.Equal("user", Value(document, "/root/SystemInfo/UserName"));
            Assert.Equal("2048", Value(document, "/root/SystemInfo/PhysicalMemoryMB"));
        }

        private static string Value(XmlDocument document, string xpath)
        {
            return document.SelectSingleNode(xpath)?.InnerText;
        }
    }
}
