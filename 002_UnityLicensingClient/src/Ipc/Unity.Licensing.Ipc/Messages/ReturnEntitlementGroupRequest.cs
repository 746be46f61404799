/*
 * Request message listing entitlement group ids as a sequence of strings.
 */
using System.Collections.Generic;

namespace Unity.Licensing.Ipc.Messages
{
    public class ReturnEntitlementGroupRequest : Message
    {
        public IEnumerable<string> EntitlementGroupIds { get; set; }
    }
}
