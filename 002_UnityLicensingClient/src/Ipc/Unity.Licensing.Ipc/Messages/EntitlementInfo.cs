/*
 * Plain data item, not a Message, so it carries no MessageType.
 */
namespace Unity.Licensing.Ipc.Messages
{
    public class EntitlementInfo
    {
        public string EntitlementId { get; set; }
        public int Count { get; set; }
        public string CustomData { get; set; }
        public bool IsPackage { get; set; }
    }
}
