/*
 * Reads the remote audit settings. The endpoint is valid only when three steps succeed: the base
 * URL key exists, it passes CommonUtils.TryGetValidServiceUrl, and appending
 * /v1/audit/entitlements yields an absolute URI. Batch size defaults to 100 and the post period to
 * 10 seconds.
 */
using System;
using Unity.Licensing.Client.Configuration;
using Unity.Licensing.Platform;

namespace Unity.Licensing.Client.Audit;

public class BatchedRemoteAuditServiceConfiguration : IBatchedRemoteAuditServiceConfiguration
{
    public BatchedRemoteAuditServiceConfiguration(IServicesConfiguration configuration)
    {
        Uri? baseUri = null;
        IsValid = configuration.TryGetConfiguration<string>("RemoteAuditPublisherEntitlementBaseUrl",
                      out var endpoint) &&
                  CommonUtils.TryGetValidServiceUrl(endpoint!, out baseUri) &&
                  Uri.TryCreate($"{baseUri!.AbsoluteUri.TrimEnd('/')}/v1/audit/entitlements", UriKind.Absolute,
                      out baseUri);
        // RemoteUri stays null when any of the three steps fails.
        if (IsValid)
            RemoteUri = baseUri;

        MaxBatchSize = configuration.GetConfigurationOrDefault<int>("RemoteAuditPublisherMaxBatchSize", 100);
        PeriodicPostPeriod =
            configuration.GetConfigurationOrDefault<TimeSpan>("RemoteAuditPublisherAutomaticPostPeriod",
                TimeSpan.FromSeconds(10));
    }

    public bool IsValid { get; }
    public Uri? RemoteUri { get; }
    public int MaxBatchSize { get; }
    public TimeSpan PeriodicPostPeriod { get; }
}
