/*
 * Response carrying Entitlements as a read-only string-to-string dictionary.
 */
using System.Collections.Generic;

namespace Unity.Licensing.Ipc.Messages
{
    public class EntitlementsResponse : Response
    {
        public IReadOnlyDictionary<string, string> Entitlements { get; set; }
    }
}
