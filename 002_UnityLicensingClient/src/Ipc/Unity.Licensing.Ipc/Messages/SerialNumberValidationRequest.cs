/*
 * Request message whose single field is a Serial string.
 */
namespace Unity.Licensing.Ipc.Messages
{
    public class SerialNumberValidationRequest : Message
    {
        public string Serial { get; set; }
    }
}
