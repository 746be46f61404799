using Unity.Licensing.Infrastructure;
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client.Services.LicenseActivation
{
    /// <summary>
    /// Writes the activation request files used for manual (offline) activation.
    /// </summary>
    public interface IManualLicenseActivationService
    {
        /// <summary>
        /// Both arguments default to empty strings, so callers may leave either out.
        /// </summary>
        Result<string> ProcessAlfGenerationRequest(string filePath = "", string unityVersion = "");

        Result<string> ProcessEntitlementActivationRequest(ManualLicenseActivationRequest request);
    }
}
