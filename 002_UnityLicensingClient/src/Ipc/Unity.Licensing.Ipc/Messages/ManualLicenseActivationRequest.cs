/*
 * Request message with a FilePath plus ProductName and ProductVersion strings.
 */
namespace Unity.Licensing.Ipc.Messages
{
    public class ManualLicenseActivationRequest : Message
    {
        public string FilePath { get; set; }
        public string ProductName { get; set; }
        public string ProductVersion { get; set; }
    }
}
