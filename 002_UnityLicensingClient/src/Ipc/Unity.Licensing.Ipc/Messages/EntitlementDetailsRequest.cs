/*
 * Request naming entitlement ids and package entitlement ids as sets, so duplicates collapse, plus
 * a custom-data flag.
 */
using System.Collections.Generic;

namespace Unity.Licensing.Ipc.Messages
{
    public class EntitlementDetailsRequest : Message
    {
        public ISet<string> EntitlementIds { get; set; }
        public ISet<string> PackageEntitlementIds { get; set; }
        public bool IncludeCustomData { get; set; }
    }
}
