using System.Collections.Concurrent;

namespace Unity.Licensing.Client.Analytics
{
    /// <summary>
    /// The entitlement grants already reported for one pipe context, so each grant is reported once.
    /// </summary>
    public class EntitlementGrantCache
    {
        private readonly ConcurrentDictionary<(string EntitlementGroupId, string EntitlementId), byte> m_ReportedGrants = new();

        /// <summary>
        /// Remembers a grant.
        /// </summary>
        /// <returns><c>true</c> when the grant was not reported yet</returns>
        internal bool TryAdd(string entitlementGroupId, string entitlementId)
        {
            return m_ReportedGrants.TryAdd((entitlementGroupId, entitlementId), 0);
        }
    }
}
