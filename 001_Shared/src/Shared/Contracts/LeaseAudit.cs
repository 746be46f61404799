using System;
using Unity.Licensing.Server.Shared.Storage.Audit;

namespace Unity.Licensing.Server.Shared.Contracts;

/// <summary>
/// An entity used to create a new audit lease for support with audit trails of leases that've been acquired, renewed, or revoked
/// </summary>
public class LeaseAudit
{
    /// <summary>
    /// The email of the user or entitlement grouping if a user is not available
    /// </summary>
    public string UserIdentifier { get; set; }

    /// <summary>
    /// The SHA256 Hash of the user identifier
    /// </summary>
    public string HashedUserIdentifier { get; set; }

    /// <summary>
    /// The machine identifier of the user requesting the lease
    /// </summary>
    public string MachineIdentifier { get; set; }

    /// <summary>
    /// The id of the lease in the database
    /// </summary>
    public int FloatingLeaseId { get; set; }

    /// <summary>
    /// The type of lease audit this is
    /// </summary>
    public AuditActionTypes AuditActionType { get; set; }

    /// <summary>
    /// The JSON rendered data from the machines client context
    /// </summary>
    public string ClientContext { get; set; }

    /// <summary>
    /// Additional informational data for the particular lease audit
    /// </summary>
    public string AdditionalInformations { get; set; }

    /// <summary>
    /// The date that the audit happened in UTC
    /// </summary>
    public DateTime TimestampUtc { get; set; }
    
    /// <summary>
    /// The token that was used for the lease
    /// </summary>
    public string Token { get; set; }
}
