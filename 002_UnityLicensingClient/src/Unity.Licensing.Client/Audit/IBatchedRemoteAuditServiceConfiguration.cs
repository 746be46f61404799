using System;

namespace Unity.Licensing.Client.Audit;

/// <summary>
/// Settings of the remote audit publisher.
/// </summary>
public interface IBatchedRemoteAuditServiceConfiguration
{
    bool IsValid { get; }
    Uri RemoteUri { get; }
    int MaxBatchSize { get; }
    TimeSpan PeriodicPostPeriod { get; }
}
