/*
 * Request message whose single field is a LicensePath string.
 */
namespace Unity.Licensing.Ipc.Messages
{
    public class LicenseImportRequest : Message
    {
        public string LicensePath { get; set; }
    }
}
