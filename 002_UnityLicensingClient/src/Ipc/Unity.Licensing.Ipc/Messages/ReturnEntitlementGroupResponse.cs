/*
 * Response carrying a list of ReturnEntitlementGroupResult entries in
 * ReturnEntitlementGroupResults.
 */
using System.Collections.Generic;

namespace Unity.Licensing.Ipc.Messages
{
    public class ReturnEntitlementGroupResponse : Response
    {
        public List<ReturnEntitlementGroupResult> ReturnEntitlementGroupResults { get; set; }
    }
}
