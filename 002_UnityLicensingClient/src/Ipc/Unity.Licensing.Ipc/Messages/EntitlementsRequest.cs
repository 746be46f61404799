/*
 * Request message carrying the Entitlements as a sequence of strings.
 */
using System.Collections.Generic;

namespace Unity.Licensing.Ipc.Messages
{
    public class EntitlementsRequest : Message
    {
        public IEnumerable<string> Entitlements { get; set; }
    }
}
