/*
 * Response message adding one FilePath string to the base response fields.
 */
namespace Unity.Licensing.Ipc.Messages
{
    public class ManualLicenseActivationResponse : Response
    {
        public string FilePath { get; set; }
    }
}
