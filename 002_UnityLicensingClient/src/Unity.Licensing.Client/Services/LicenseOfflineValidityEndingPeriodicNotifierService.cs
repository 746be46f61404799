/*
 * Each check scans the client-type entitlement groups that have an update date and sends one
 * batched update reminder for the groups that newly crossed a reminder interval. It reloads the
 * resolver once for the groups whose date has passed. A dictionary remembers, per group and update
 * date, the smallest interval already handled, so reminders are not repeated across checks. The
 * check returns the time until the next interval or end is reached, capped at one hour, and the
 * timer waits that long before the next check.
 */
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Extensions;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.Client.Services.Notification;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.License.Xml.Schema;
using Unity.Licensing.Ipc.Notifications;

namespace Unity.Licensing.Client.Services;

/// <summary>
/// Watches the offline validity end (update date) of the loaded client licenses.
/// When one of the configured intervals (<see cref="LicensingServiceConfiguration.OfflineValidityEndingNotificationIntervalDays"/>)
/// before that end is reached, the clients get a <see cref="LicenseUpdateNotification"/> asking for an update;
/// when the end has passed, the resolver is reloaded so that the provider sends its <see cref="LicenseExpiredNotification"/>.
/// </summary>
public sealed class LicenseOfflineValidityEndingPeriodicNotifierService : ILicenseOfflineValidityEndingPeriodicNotifierService, IDisposable
{
    private static readonly TimeSpan k_MaximumCheckPeriod = TimeSpan.FromHours(1);
    /// <summary>
    /// Added to each computed due time so the check runs just after a threshold rather than a
    /// moment before it, when it would not yet count as reached.
    /// </summary>
    private static readonly TimeSpan k_CheckMargin = TimeSpan.FromSeconds(1);

    private readonly ILogger<LicenseOfflineValidityEndingPeriodicNotifierService> m_Logger;
    private readonly IEntitlementResolverProvider m_EntitlementResolverProvider;
    private readonly LicensingServiceConfiguration m_Configuration;
    private readonly INotificationHub m_NotificationHub;
    private readonly AsyncTimer m_Timer;

    // Smallest interval (in days) already notified, per entitlement group and update date; 0 once the end was handled.
    private readonly Dictionary<string, double> m_NotifiedIntervals = new();

    public LicenseOfflineValidityEndingPeriodicNotifierService(
        ILogger<LicenseOfflineValidityEndingPeriodicNotifierService> logger,
        IEntitlementResolverProvider entitlementResolverProvider,
        LicensingServiceConfiguration configuration,
        INotificationHub notificationHub = null)
    {
        m_Logger = logger;
        m_EntitlementResolverProvider = entitlementResolverProvider;
        m_Configuration = configuration;
        m_NotificationHub = notificationHub;
        // The timer callback runs the check against the current UTC time and waits the returned
        // delay before the next run.
        m_Timer = new AsyncTimer(_ => Task.FromResult(CheckOfflineValidity(DateTime.UtcNow)));
    }

    public void Start()
    {
        m_Timer.Start();
    }

    /// <summary>
    /// Sends the notifications due at <paramref name="now"/> and returns the delay until the next check.
    /// </summary>
    internal TimeSpan CheckOfflineValidity(DateTime now)
    {
        var nextCheck = k_MaximumCheckPeriod;
        try
        {
            var intervals = m_Configuration.OfflineValidityEndingNotificationIntervalDays ?? new List<double>();
            var groups = m_EntitlementResolverProvider.Resolver?.GetAllEntitlementGroups()
                .Where(group => group.LicenseType == LicenseType.Client && group.UpdateDate.HasValue)
                .ToList() ?? new List<IEntitlementGroup>();

            var endingDetails = new List<LicenseUpdateNotificationDetails>();
            var hasEnded = false;
            foreach (var group in groups)
            {
                var updateDate = group.UpdateDate.Value;
                // The key includes the update date in round-trip format, so a group whose update
                // date moves gets a fresh key and its reminders start over.
                var key = group.Identifier + "|" + updateDate.ToString("O");
                m_NotifiedIntervals.TryGetValue(key, out var notifiedInterval);

                if (updateDate <= now)
                {
                    // An ended group triggers the reload only once per key: afterwards its stored
                    // value is 0, which fails both tests.
                    if (!m_NotifiedIntervals.ContainsKey(key) || notifiedInterval > 0)
                    {
                        hasEnded = true;
                        m_NotifiedIntervals[key] = 0;
                    }
                    continue;
                }

                var daysLeft = (updateDate - now).TotalDays;
                // Example with intervals [7, 1] and 3 days left: 7 is reached and the key is new,
                // so a reminder is sent and 7 is stored. At 0.9 days left both intervals are
                // reached, and the minimum 1 is below 7, so a second reminder goes out and 1 is
                // stored. If several intervals pass between two checks, only one reminder is sent.
                var reachedIntervals = intervals.Where(days => days >= daysLeft).ToList();
                if (reachedIntervals.Any() && (!m_NotifiedIntervals.ContainsKey(key) || reachedIntervals.Min() < notifiedInterval))
                {
                    m_NotifiedIntervals[key] = reachedIntervals.Min();
                    endingDetails.Add(new LicenseUpdateNotificationDetails
                    {
                        EntitlementGroupId = group.Identifier,
                        ProductName = group.ProductName,
                        UpdateType = EntitlementGroupChangeType.None.ToString("G"),
                        Reason = EntitlementGroupChangeReason.EntitlementGroupNeedUpdate.ToString("G"),
                    });
                }

                // Candidates are the intervals not yet reached plus the end itself (0 days). In
                // the 3-day example these fall in 2 days and 3 days plus the margin, so the
                // one-hour cap wins.
                foreach (var days in intervals.Where(days => days < daysLeft).Append(0))
                {
                    var dueIn = updateDate.AddDays(-days) - now + k_CheckMargin;
                    if (dueIn < nextCheck)
                    {
                        nextCheck = dueIn;
                    }
                }
            }

            if (endingDetails.Any())
            {
                m_Logger.LogInformation("Offline validity of {Count} entitlement group(s) is ending. Notifying clients", endingDetails.Count);
                // Without a hub the intervals are still recorded as notified, so these reminders
                // are not sent later.
                if (m_NotificationHub == null)
                {
                    m_Logger.LogWarning("Notifications hub is not initialized. LicenseUpdateNotification notification will not be sent.");
                }
                else
                {
                    m_NotificationHub.SendNotification(new LicenseUpdateNotification { Details = endingDetails.ToArray() });
                }
            }

            if (hasEnded)
            {
                m_Logger.LogInformation("Offline validity of a license has ended. Reloading the resolver");
                // One reload covers every group that ended during this check.
                using var transaction = m_EntitlementResolverProvider.BeginTransaction();
                var result = transaction.Execute();
                if (!result.Success)
                {
                    m_Logger.LogError("Unable to update licensing resolver. Details: {Error}", result.Error);
                }
            }
        }
        catch (Exception e)
        {
            // An exception skips the rest of the check, and the delay found so far, at most one
            // hour, is still returned.
            m_Logger.LogError(e, "An error occurred while checking the offline validity of licenses: {Message}", e.Message);
        }

        return nextCheck;
    }

    public void Dispose()
    {
        m_Timer.Dispose();
    }
}
