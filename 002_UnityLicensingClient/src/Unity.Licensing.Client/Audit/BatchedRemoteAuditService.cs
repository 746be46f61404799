/*
 * Collects entitlement audit records in memory and sends them to a remote endpoint as JSON
 * batches. BatchedRemoteAuditService reads the user and machine identifiers from the context and
 * hands each record to the nested BatchAuditPublisher. It triggers a post when the batch reaches
 * MaxBatchSize, and a timer also posts whatever is queued every PeriodicPostPeriod. The publisher
 * guards its list with one lock and keeps one user/machine pair per batch by flushing whenever
 * that pair changes. It snapshots and clears the list before the HTTP call, so new records can
 * queue during the send. Disposal stops the timer, then flushes the remaining records and disposes
 * the HTTP client.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Unity.Licensing.Client.Communication;
using Unity.Licensing.Client.Services;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.Server.Shared.Contracts;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Unity.Licensing.Client.Audit;

public class BatchedRemoteAuditService : IAuditService, IDisposable
{
    private readonly IBatchedRemoteAuditServiceConfiguration m_Configuration;
    private readonly ClientContextConfiguration m_ContextConfiguration;
    private readonly BatchAuditPublisher m_BatchAuditPublisher;
    private readonly Timer m_Timer;

    public BatchedRemoteAuditService(
        IBatchedRemoteAuditServiceConfiguration configuration,
        ClientContextConfiguration contextConfiguration,
        BatchAuditPublisher publisher)
    {
        m_Configuration = configuration;
        m_ContextConfiguration = contextConfiguration;
        m_BatchAuditPublisher = publisher;
        // The timer first fires after one PeriodicPostPeriod and then repeats at that interval,
        // running OnTick on a thread-pool thread.
        m_Timer = new Timer(OnTick, null, configuration.PeriodicPostPeriod, configuration.PeriodicPostPeriod);
    }

    public void AuditEntitlementRequest(IContextProvider context, IPipeContext pipeContext,
        string requestedEntitlement, bool isLicensedPackage, bool hasBeenGranted, string? entitlementGroupId)
    {
        var identificationData = GetIdentificationData(context);

        // The returned count is the batch length after adding. It is 0 once the publisher is
        // disposing, so no post is triggered then.
        var length = m_BatchAuditPublisher.EnqueueEntitlement(identificationData, context.ContextId, pipeContext,
            requestedEntitlement,
            hasBeenGranted, entitlementGroupId);

        // Equality rather than a range check is used. With MaxBatchSize 100, the 100th record
        // triggers the post, which empties the list, so the count restarts from 1. The returned
        // Task is not awaited, so the caller does not wait for the HTTP send.
        if (length == m_Configuration.MaxBatchSize)
            m_BatchAuditPublisher.PostQueue();
    }

    (string userIdentifier, string machineIdentifier) GetIdentificationData(IContextProvider context)
    {
        // A missing or empty identifier throws KeyNotFoundException, so no record is queued
        // without both values. The key names come from ClientContextConfiguration.
        if (!context.TryGetValue(m_ContextConfiguration.UserIdentifierKey, out var userIdentifier)
            || string.IsNullOrEmpty(userIdentifier))
            throw new KeyNotFoundException($"Key '{m_ContextConfiguration.UserIdentifierKey}' not found in context");

        if (!context.TryGetValue(m_ContextConfiguration.MachineIdentifierKey, out var machineIdentifier)
            || string.IsNullOrEmpty(machineIdentifier))
            throw new KeyNotFoundException($"Key '{m_ContextConfiguration.MachineIdentifierKey}' not found in context");

        return (userIdentifier, machineIdentifier);
    }

    internal void OnTick(object? obj)
    {
        // The returned Task is discarded. A failed send is logged inside PostQueue's own try
        // block.
        m_BatchAuditPublisher.PostQueue();
    }

    public void Dispose()
    {
        // The timer goes first so that no further ticks are scheduled before the publisher makes
        // its final flush.
        m_Timer.Dispose();
        m_BatchAuditPublisher.Dispose();
    }

    public class BatchAuditPublisher : IAsyncDisposable, IDisposable
    {
        private readonly ILogger<BatchAuditPublisher> m_Logger;
        private readonly HttpClient m_HttpClient;
        private readonly Uri m_RemoteUri;
        private readonly object m_Lock = new object();
        /// <summary>
        /// Holds the user and machine pair shared by every record in m_Batch. It starts as the
        /// default tuple of nulls, so the first enqueue with real identifiers always counts as a
        /// change.
        /// </summary>
        private (string userIdentifier, string machineIdentifier) m_CurrentClientContext;
        /// <summary>
        /// Set when disposal starts. From then on, EnqueueEntitlement drops new records and returns
        /// 0.
        /// </summary>
        private bool m_Disposing;

        private readonly List<EntitlementAudit> m_Batch = new();
        
        public BatchAuditPublisher(
            ILogger<BatchAuditPublisher> logger,
            HttpClient httpClient,
            IBatchedRemoteAuditServiceConfiguration configuration)
        {
            m_Logger = logger;
            m_HttpClient = httpClient;
            m_RemoteUri = configuration.RemoteUri!;
        }

        public int EnqueueEntitlement(
            (string userIdentifier, string machineIdentifier) userIdentificationData, Guid contextId,
            IPipeContext pipeContext, string requestedEntitlement,
            bool hasBeenGranted, string? entitlementGroupId)
        {
            if (m_Disposing)
                return 0;

            lock (m_Lock)
            {
                // A different user or machine first flushes the records queued under the previous
                // pair, because a batch carries only one ClientContext. PostQueue takes the same
                // lock again, which Monitor allows on the same thread.
                if (!m_CurrentClientContext.Equals(userIdentificationData))
                {
                    PostQueue();
                    m_CurrentClientContext = userIdentificationData;
                }

                var entitlementAudit = new EntitlementAudit
                {
                    AuditTimestampUtc = DateTime.UtcNow,
                    ContextId = contextId.ToString(),
                    SessionId = pipeContext.SessionId.ToString(),
                    ProtocolVersion = pipeContext.ProtocolVersion.ToString(),
                    UserAgent = pipeContext.UserAgent,
                    Entitlement = requestedEntitlement,
                    HasBeenGranted = hasBeenGranted,
                    EntitlementGroupId = entitlementGroupId
                };

                m_Batch.Add(entitlementAudit);
                return m_Batch.Count;
            }
        }

        public async Task PostQueue()
        {
            var auditBatch = new EntitlementAuditBatch();

            // The batch is snapshotted and cleared under the lock, so records added during the
            // HTTP call go into the next batch. An empty batch returns without sending any
            // request.
            lock (m_Lock)
            {
                if (m_Batch.Count == 0)
                    return;

                auditBatch = new EntitlementAuditBatch
                {
                    ContextInfo = new ClientContext("USER_IDENTIFIER",
                        m_CurrentClientContext.userIdentifier,
                        "MACHINE_IDENTIFIER",
                        m_CurrentClientContext.machineIdentifier),
                    Audits = m_Batch.ToArray()
                };

                m_Batch.Clear();
            }

            try
            {
                // The whole batch, with its ClientContext and audit array, is serialized with
                // Json.NET as a UTF-8 JSON body.
                using var content = new StringContent(JsonConvert.SerializeObject(auditBatch),
                    System.Text.Encoding.UTF8, "application/json");
                await m_HttpClient.PostAsync(m_RemoteUri, content);
            }
            catch (System.Exception ex)
            {
                // Any failure drops the batch. Its records were already removed from m_Batch and
                // are not put back.
                m_Logger.LogError(ex, "Exception caught while trying to publish entitlement batch to server, discarding this batch");
            }
        }

        protected virtual async Task DisposeAsync(bool disposing)
        {
            if (disposing)
            {
                m_Disposing = true;
                // m_Disposing is set first so that nothing new joins. Then the last queued records
                // are flushed before the HttpClient is disposed.
                await PostQueue();

                m_HttpClient.Dispose();
            }
        }

        public async ValueTask DisposeAsync()
        {
            // Perform async cleanup.
            await DisposeAsync(disposing: true);

            // Suppress finalization.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // This blocks on the async path so that a synchronous Dispose performs the same final
            // flush.
            DisposeAsync(disposing).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        ~BatchAuditPublisher()
        {
            // With disposing set to false, DisposeAsync does nothing, so the finalizer neither
            // posts nor touches the HttpClient.
            Dispose(disposing: false);
        }
    }
}
