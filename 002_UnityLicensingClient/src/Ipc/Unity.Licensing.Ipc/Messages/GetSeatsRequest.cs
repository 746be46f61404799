/*
 * Request carrying one string, serialized under the property name orgId exactly as written.
 */
namespace Unity.Licensing.Ipc.Messages
{
    public class GetSeatsRequest : Message
    {
        public string orgId { get; set; }
    }
}
