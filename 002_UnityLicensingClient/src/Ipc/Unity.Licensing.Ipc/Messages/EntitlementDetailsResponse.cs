/*
 * Response with entitlement group data entries and a separate array of FreeEntitlementIds.
 */
using System.Collections.Generic;

namespace Unity.Licensing.Ipc.Messages
{
    public class EntitlementDetailsResponse : Response
    {
        public ICollection<EntitlementDetailsGroupData> EntitlementGroups { get; set; }
        public string[] FreeEntitlementIds { get; set; }
    }
}
