using System;

namespace Unity.Licensing.Server.Shared.Contracts;

/// <summary>
/// A class representing an acquired or renewed lease.
/// </summary>
public class LicenseLease
{
    public LicenseLease(LicenseLeaseState state, string leaseToken, DateTime expirationTime)
    {
        State = state;
        LeaseToken = leaseToken;
        ExpirationTime = expirationTime;
    }

    /// <summary>
    /// The state of the lease. New leases are in created mode, and leases that are re-used are marked as renewed.
    /// </summary>
    public LicenseLeaseState State { get; }

    /// <summary>
    /// The token used to hold onto the lease, and release it back into the pool when finished playing.
    /// </summary>
    public string LeaseToken { get; }

    /// <summary>
    /// The time the lease will expire and be re-claimable by any client.
    /// </summary>
    public DateTime ExpirationTime { get; }
}
