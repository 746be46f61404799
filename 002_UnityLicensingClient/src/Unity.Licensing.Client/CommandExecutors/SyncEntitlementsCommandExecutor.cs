/*
 * Runs the entitlement sync command inside a SyncEntitlements analytics span. It initializes the
 * replication service, runs replication, and maps the outcome to an exit code.
 */
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Analytics;
using Unity.Licensing.Client.Services.Replication;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Unity.Licensing.Client.CommandExecutors
{
    internal class SyncEntitlementsCommandExecutor : IExecutor
    {
        private readonly TextWriter m_Output;
        private readonly ILogger<SyncEntitlementsCommandExecutor> m_Logger;
        private readonly IReplicationService m_Replicator;

        public SyncEntitlementsCommandExecutor(
            TextWriter output, 
            ILogger<SyncEntitlementsCommandExecutor> logger, 
            IReplicationService replicationService)
        {
            m_Output = output;
            m_Logger = logger;
            m_Replicator = replicationService;
        }

        public async Task<ExitCode> RunAsync()
        {
            using (var activity = LicensingClientAnalytics.ClientCliCommandSpan("SyncEntitlements"))
            {
                // An initialization error is both logged and printed. It returns
                // ReplicationServiceInitializationFailed without attempting replication.
                if (!m_Replicator.TryInitialize(out var error))
                {
                    m_Logger.LogError(error);
                    await m_Output.WriteLineAsync(error);
                    return ExitCode.ReplicationServiceInitializationFailed;
                }

                // Replicate's boolean is the only outcome used. It sets the span's success flag,
                // and false becomes SyncEntitlementsFailed.
                bool result = await m_Replicator.Replicate();        
                activity.SetIsSuccess(result);
                
                if (!result)
                    return ExitCode.SyncEntitlementsFailed;
                
                return ExitCode.Success;
            }
        }
    }
}
