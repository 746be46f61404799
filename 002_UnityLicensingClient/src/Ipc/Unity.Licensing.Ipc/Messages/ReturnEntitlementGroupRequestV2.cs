/*
 * Same shape as ReturnEntitlementGroupRequest; only the class name, hence MessageType, differs.
 */
using System.Collections.Generic;

namespace Unity.Licensing.Ipc.Messages
{
    public class ReturnEntitlementGroupRequestV2 : Message
    {
        public IEnumerable<string> EntitlementGroupIds { get; set; }
    }
}
