/*
 * Request message whose single field names one Feature as a string.
 */
namespace Unity.Licensing.Ipc.Messages
{
    public class FeatureStatusRequest : Message
    {
        public string Feature { get; set; }
    }
}
