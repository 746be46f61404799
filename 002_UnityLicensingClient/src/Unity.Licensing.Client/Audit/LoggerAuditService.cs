/*
 * Writes each entitlement request as one structured information log entry, taking the caller
 * details from the pipe context.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Communication;
using Unity.Licensing.EntitlementContext;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Unity.Licensing.Client.Audit;

[ExcludeFromCodeCoverage]
public sealed class LoggerAuditService : IAuditService
{
    private readonly ILogger<LoggerAuditService> m_AuditLogger;
    
    public LoggerAuditService(ILogger<LoggerAuditService> auditLogger) => m_AuditLogger = auditLogger;

    public void AuditEntitlementRequest(IContextProvider context, IPipeContext pipeContext, string requestedEntitlement, bool isLicensedPackage, bool hasBeenGranted, string? entitlementGroupId)
    {
        // The {IsLicensedPackage,-7} hole left-aligns its value in seven characters. The value is
        // passed as text with its comma: True, (5 chars) gets two trailing spaces and False, (6
        // chars) gets one. Either way, the Entitlement field starts at the same column.
        m_AuditLogger.LogInformation(
            """User Agent: [{UserAgent}], Protocol version: [{IpcProtocolVersion}], Session Id: [{IpcSessionId}], Licensed Package: {IsLicensedPackage,-7}Entitlement requested: [{RequestedEntitlement}], Result: [granted: {HasBeenGranted}, group: {EntitlementGroupId}]""",
            pipeContext.UserAgent,
            pipeContext.ProtocolVersion,
            pipeContext.SessionId,
            $"{isLicensedPackage},", // Here to ensure output alignment
            requestedEntitlement,
            hasBeenGranted,
            entitlementGroupId);
    }
}
