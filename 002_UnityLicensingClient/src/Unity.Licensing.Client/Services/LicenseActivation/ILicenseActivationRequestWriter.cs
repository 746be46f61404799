/*
 * Separates building a destination path from a folder and file name from saving the request
 * XmlDocument at a path.
 */
using System.Xml;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Client.Services.LicenseActivation
{
    /// <summary>
    /// Writes an activation request file.
    /// </summary>
    public interface ILicenseActivationRequestWriter
    {
        Result WriteRequest(XmlDocument xmlRequest, string path);

        Result<string> PrepareDestinationPath(string folderPath, string activationFileName);
    }
}
