/*
 * Lease audit actions with fixed numeric values; only floating leases have a converted action.
 */
namespace Unity.Licensing.Server.Shared.Storage.Audit;

public enum AuditActionTypes
{
    FloatingLeaseAcquired = 0,
    FloatingLeaseRenewed = 1,
    FloatingLeaseRevoked = 2,
    FloatingLeaseConverted = 3,
    BorrowLeaseAcquired = 4,
    BorrowLeaseRenewed = 5,
    BorrowLeaseRevoked = 6
}
