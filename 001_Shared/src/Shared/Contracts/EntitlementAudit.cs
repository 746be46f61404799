using System;

namespace Unity.Licensing.Server.Shared.Contracts;

public class EntitlementAudit
{
    /// <summary>
    /// Time of the license audit in Coordinated Universal Time
    /// </summary>
    public DateTime AuditTimestampUtc { get; set; }

    /// <summary>
    /// The request User Agent calling the service
    /// </summary>
    public string UserAgent { get; set; }

    /// <summary>
    /// The id of the session of a device
    /// </summary>
    public string SessionId { get; set; }

    /// <summary>
    /// Version of the client context.
    /// </summary>
    public string ContextId { get; set; }

    /// <summary>
    /// Protocol Version request for the activation
    /// </summary>
    public string ProtocolVersion { get; set; }

    /// <summary>
    /// Requested entitlement
    /// </summary>
    public string Entitlement { get; set; }

    public bool HasBeenGranted { get; set; }

    public string EntitlementGroupId { get; set; }
}
