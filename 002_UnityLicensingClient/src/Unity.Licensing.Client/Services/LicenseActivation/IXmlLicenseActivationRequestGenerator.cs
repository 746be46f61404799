using System.Xml;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Client.Services.LicenseActivation
{
    /// <summary>
    /// Builds the xml of an entitlement license activation request.
    /// </summary>
    public interface IXmlLicenseActivationRequestGenerator
    {
        /// <summary>
        /// Product name and version are the only inputs to the request.
        /// </summary>
        Result<XmlDocument> GenerateRequest(string productName, string productVersion);
    }
}
