/*
 * Request message whose single field is a Serial string.
 */
namespace Unity.Licensing.Ipc.Messages
{
    public class ULFActivationRequest : Message
    {
        public string Serial { get; set; }
    }
}
