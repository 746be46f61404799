/*
 * Plain data for one entitlement group and its matched entitlements. It does not derive from
 * Message, so the serializer never selects it by MessageType.
 */
using System.Collections.Generic;

namespace Unity.Licensing.Ipc.Messages
{
    public class EntitlementDetailsGroupData
    {
        public string EntitlementGroupId { get; set; }
        public string EntitlementGroupIdHash { get; set; }
        public string ProductName { get; set; }
        public string LicenseType { get; set; }
        public long? Expiration { get; set; }
        public ICollection<EntitlementInfo> MatchedEntitlements { get; set; }
    }
}
