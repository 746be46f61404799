/*
 * Keeps this licensing client holding a usable floating or borrow license. It acquires leases from
 * the floating licensing service, replicates the matching license files, and re-runs the
 * entitlement resolver so that only licenses backed by a live lease are loaded. Each lease is
 * wrapped in a TrackedLease, kept in a case-insensitive map by token. Floating leases join a
 * cross-process queue whose StartRenewFloating event starts renewals timed at 75% of the remaining
 * lease time, and a server answer of Revoked raises an event that makes the orchestrator acquire a
 * fresh lease. TryInitialize registers FloatingLicenseIncludeFilter before the first resolver
 * load, and resolver-change notifications trigger re-acquisition when this lease's file
 * disappears. Non-revoked floating leases are returned in parallel when the last handshaken editor
 * session disconnects, or on Dispose.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Analytics;
using Xml = Unity.Licensing.EntitlementResolver.License.Xml;
using Unity.Licensing.Client.Communication;
using Unity.Licensing.Client.Configuration.PathProviders;
using Unity.Licensing.Client.Extensions;
using Unity.Licensing.Client.Services.Helpers;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.Client.Services.Replication;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.License;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Server.Shared;
using Unity.Licensing.Server.Shared.Contracts;

namespace Unity.Licensing.Client.Services
{
    internal class LicensingOrchestrator : ILicensingOrchestrator, IDisposable
    {
        /// <summary>
        /// Adds the lease kind to the server contract lease. Only Floating leases count as
        /// auto-renewable, so Borrow leases get neither a cross-process queue nor a renewal
        /// schedule.
        /// </summary>
        internal class LicenseLease : Server.Shared.Contracts.LicenseLease
        {
            public LicenseLease(Server.Shared.Contracts.LicenseLease lease, LeaseType leaseType)
                : base(lease.State, lease.LeaseToken, lease.ExpirationTime)
            {
                LeaseType = leaseType;
            }

            public LicenseLease(LicenseLeaseState state, string leaseToken, DateTime expirationTime, LeaseType leaseType)
                : base(state, leaseToken, expirationTime)
            {
                LeaseType = leaseType;
            }

            /// <summary>
            /// Rebuilds a lease from a license file found on disk. A Borrow file is taken as
            /// Active; anything else is taken as Floating with Unknown state. The expiration is the
            /// ValidTo of the first entitlement group, or DateTime.MinValue when that is null,
            /// which IsExpired reports as a failure. First throws if the file has no entitlement
            /// groups.
            /// </summary>
            public static LicenseLease FromUnityLicense(UnityLicense floatingLicenseFile)
            {
                var leaseType = LeaseType.Floating;
                var trackinState = LicenseLeaseState.Unknown;

                if(floatingLicenseFile.LicenseType == Xml.Schema.LicenseType.Borrow)
                {
                    leaseType = LeaseType.Borrow;
                    trackinState = LicenseLeaseState.Active;
                }

                return new(trackinState, floatingLicenseFile.LeaseToken, floatingLicenseFile.EntitlementGroups.First().ValidTo ?? DateTime.MinValue, leaseType);
            }

            public LeaseType LeaseType { get;  }
            public bool IsAutoRenewable => LeaseType == LeaseType.Floating;
            public bool IsFloating => LeaseType == LeaseType.Floating;
        }

        /// <summary>
        /// Holds the runtime state for one lease: the locally known TrackingState (which renew and
        /// return calls overwrite), the optional cross-process queue for floating leases, and the
        /// Scheduler running renewals. Dispose detaches and disposes both and clears the Revoked
        /// subscribers.
        /// </summary>
        internal class TrackedLease : IDisposable
        {
            private Microsoft.Extensions.Logging.ILogger m_Logger;
            private IFloatingLicensingService m_FloatingLicensingService;

            /// <summary>
            /// ReturnLease compares the error text against this string so that a lease still shared
            /// with other processes is logged at information level instead of as an error.
            /// </summary>
            private const string k_LeaseIsUsedByAnotherClient = "Lease is used by another client, no return done";

            public TrackedLease(LicenseLease lease, IFloatingLicensingService floatingLicensingService, Microsoft.Extensions.Logging.ILogger logger)
            {
                Lease = lease;
                m_Logger = logger;
                m_FloatingLicensingService = floatingLicensingService;
                TrackingState = lease.State;
                // Only auto-renewable (floating) leases get a queue. It is built here but does
                // nothing until Start is called.
                if (lease.IsAutoRenewable)
                {
                    CrossProcessFloating = BuildCrossProcessFloatingQueue();
                }
            }

            public void Start()
            {
                // Borrow leases have no queue, so Start does nothing for them.
                CrossProcessFloating?.Start();
            }

            private CrossProcessFloating BuildCrossProcessFloatingQueue()
            {
                var crossProcess = new CrossProcessFloating(Lease.LeaseToken, m_Logger);
                // Renewal is not scheduled when tracking starts. It begins only when the queue
                // raises StartRenewFloating, which hands control to ScheduleRenew.
                crossProcess.StartRenewFloating += OnStartRenew;

                return crossProcess;
            }

            private void OnStartRenew(string token)
            {
                ScheduleRenew(this);
            }

            public event Action<TrackedLease> Revoked;

            public LicenseLease Lease { get; }
            public CrossProcessFloating CrossProcessFloating { get; private set; }
            public LicenseLeaseState TrackingState { get; set; }
            public Scheduler Scheduler { get; set; }

            /// <summary>
            /// DateTime.MinValue marks a missing expiration (see FromUnityLicense) and yields a
            /// failed result rather than true or false. Any other value is compared with the
            /// current UTC time.
            /// </summary>
            public Result<bool> IsExpired => Lease.ExpirationTime == DateTime.MinValue ?
                Result.Fail<bool>($"ExpirationTime don't have value, so we invalidate that floating ({Lease.LeaseToken})") :
                Result.Ok(Lease.ExpirationTime < DateTime.UtcNow);

            /// <summary>
            /// AvailableForLease counts as active alongside Active; Unknown and Revoked do not.
            /// EnsureLicense uses this to decide whether a new lease is needed.
            /// </summary>
            public bool IsActive => TrackingState is LicenseLeaseState.Active or LicenseLeaseState.AvailableForLease;

            /// <summary>
            /// Floating leases go through the cross-process queue and are released on the server
            /// only by the last process in it; borrow leases are released directly. Success marks
            /// the lease Revoked. On failure a floating lease drops to Unknown while a borrow lease
            /// keeps its state, and TryReturnBorrowLicense relies on that to report the failure.
            /// The Scheduler is disposed in every case that completes, stopping further renewals.
            /// </summary>
            public async Task ReturnLease()
            {
                var leaseToken = Lease.LeaseToken;

                var result = Lease.LeaseType == LeaseType.Floating ?
                    await TryReturnFloating() :
                    await m_FloatingLicensingService.ReleaseBorrowLease(leaseToken);

                if (result.Success)
                {
                    TrackingState = LicenseLeaseState.Revoked;
                    m_Logger.LogInformation("Successfully returned {LeaseType:G} license lease {LeaseToken} to server", Lease.LeaseType, leaseToken);
                }
                else
                {
                    if (Lease.LeaseType != LeaseType.Borrow)
                    {
                        TrackingState = LicenseLeaseState.Unknown;
                    }

                    if (result.Error == k_LeaseIsUsedByAnotherClient)
                    {
                        m_Logger.LogInformation(result.Error);
                    }
                    else
                    {
                        m_Logger.LogError(
                            "An error occurred while returning {LeaseType:G} license lease {LeaseToken} to server. Reason: {Error}",
                            Lease.LeaseType,
                            leaseToken,
                            result.Error);
                    }
                }

                Scheduler?.Dispose();
            }

            private async Task<Result> TryReturnFloating()
            {
                // Leaving the queue happens before any server call. If other processes remain in
                // the queue, the lease stays with them and a failure carrying
                // k_LeaseIsUsedByAnotherClient is returned instead of a release.
                if (CrossProcessFloating.QuitQueueAndCheckIfLast())
                {
                    return await m_FloatingLicensingService.ReleaseFloatingLease(Lease.LeaseToken);
                }

                return Result.Fail(k_LeaseIsUsedByAnotherClient);
            }

            private void LogReturnLeaseError(string error)
            {
                m_Logger.LogError("An error occurred while returning {LeaseType:G} license lease {LeaseToken} to server. Reason: {Error}",
                    Lease.LeaseType, Lease.LeaseToken, error);
            }

            /// <summary>
            /// Skips leases that are no longer active or not floating. The first due time is 75% of
            /// what remains of the current lease. The Scheduler runs RenewLeaseAndLog and is handed
            /// the TimeSpan that each run returns.
            /// </summary>
            private void ScheduleRenew(TrackedLease trackedLease)
            {
                if (!trackedLease.IsActive || !trackedLease.Lease.IsAutoRenewable) return;

                var time = ComputeNextRenewTime(trackedLease.Lease.ExpirationTime);
                trackedLease.Scheduler = new Scheduler(async () => await RenewLeaseAndLog(trackedLease), time);
                m_Logger.LogInformation("Scheduling lease renew for token: {LeaseToken} [{DueTime}]", trackedLease.Lease.LeaseToken, time);
            }

            /// <summary>
            /// Logs a renewal exception with the lease type and token, then rethrows it so the
            /// Scheduler still receives the failure.
            /// </summary>
            private async Task<TimeSpan> RenewLeaseAndLog(TrackedLease trackedLease)
            {
                try
                {
                    m_Logger.LogDebug("Renewing {LeaseType} lease: {LeaseToken} ...", trackedLease.Lease.LeaseType, trackedLease.Lease.LeaseToken);
                    return await ScheduledRenewLease(trackedLease);
                }
                catch (Exception ex)
                {
                    m_Logger.LogError(ex, "An error has occured while renewing the {LeaseType} lease: {LeaseToken}", trackedLease.Lease.LeaseType, trackedLease.Lease.LeaseToken);
                    throw;
                }
            }

            /// <summary>
            /// Asks the server to renew and stores the returned state; a result without a value
            /// becomes Unknown. That state picks the next delay. Unknown retries in one minute.
            /// Active or AvailableForLease waits 75% of the new remaining time. Revoked raises
            /// Revoked and stops renewing, and any other state also stops.
            /// </summary>
            private async Task<TimeSpan> ScheduledRenewLease(TrackedLease trackedLease)
            {
                using var bgProcessSpan = LicensingClientAnalytics.BackgroundProcessSpan(k_ProductName, nameof(ScheduledRenewLease));
                var result = await m_FloatingLicensingService.RenewFloatingLease(trackedLease.Lease.LeaseToken);
                trackedLease.TrackingState = result.Value?.State ?? LicenseLeaseState.Unknown;
                bgProcessSpan.SetExecutionResult(result);

                switch (trackedLease.TrackingState)
                {
                    case LicenseLeaseState.Unknown:
                        return TimeSpan.FromMinutes(1);
                    case LicenseLeaseState.Active or LicenseLeaseState.AvailableForLease:
                        return ComputeNextRenewTime(result.Value.ExpirationTime);
                    case LicenseLeaseState.Revoked:
                        // The orchestrator subscribes OnRevoke to this event, which disposes this
                        // lease and starts acquiring a replacement.
                        Revoked?.Invoke(this);
                        return Scheduler.Never;
                }
                return Scheduler.Never;

            }

            /// <summary>
            /// Returns 75% of the time left before expiration, or zero once it has passed. Example:
            /// a lease expiring 40 minutes from now gives a 30 minute delay; one expiring 4 minutes
            /// from now gives 3 minutes.
            /// </summary>
            private static TimeSpan ComputeNextRenewTime(DateTime expiration)
            {
                var now = DateTime.UtcNow;
                if (expiration <= now) return TimeSpan.Zero;
                return TimeSpan.FromMilliseconds((expiration - now).TotalMilliseconds * 0.75);
            }

            /// <summary>
            /// Unhooks the renew handler before disposing the queue, so a late StartRenewFloating
            /// cannot schedule another renewal, then drops all references. The orchestrator's map
            /// entry for this lease is left in place.
            /// </summary>
            public void Dispose()
            {
                if (CrossProcessFloating is not null)
                {
                    CrossProcessFloating.StartRenewFloating -= OnStartRenew;
                    CrossProcessFloating.Dispose();
                }

                Scheduler?.Dispose();

                Revoked = null;
                Scheduler = null;
                CrossProcessFloating = null;
            }
        }
        /// <summary>
        /// Error texts that TryReturnBorrowLicense hands back to its caller.
        /// </summary>
        public const string ErrorLeaseTokenNotFound = "Lease token not found.";
        public const string ErrorLeaseNotBorrowType = "Lease token is not for a borrow type.";
        public const string ErrorLeaseReturnException = "Exception occurred while returning the lease.";
        public const string ErrorLeaseReturnFailed = "Failed to return lease.";
        private const string k_ProductName = nameof(LicensingOrchestrator);

        private readonly Microsoft.Extensions.Logging.ILogger<LicensingOrchestrator> m_Logger;

        private readonly IReplicationService m_ReplicationService;
        private readonly IEntitlementResolverProvider m_EntitlementResolverProvider;
        /// <summary>
        /// Case-insensitive map from lease token to its tracked lease. Entries for returned or
        /// revoked leases stay here with a Revoked or Unknown state. They remain until
        /// GetOrTrackLease replaces them or RemoveTrackedLease deletes them.
        /// </summary>
        internal readonly ConcurrentDictionary<string, TrackedLease> m_TrackedLeasesByToken;
        /// <summary>
        /// Used as a set of every connected pipe session id; the byte value carries no meaning.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> m_ActiveSessionIds;

        /// <summary>
        /// Set of sessions that completed a handshake. Floating leases are returned only when the
        /// last of these leaves.
        /// </summary>
        internal readonly ConcurrentDictionary<string, byte> m_ActiveEditorSessionIds;
        private readonly InactiveLicenseFileCleaner m_InactiveLicenseFileCleaner;

        private IFloatingLicensingService FloatingLicensingService { get; }

        /// <summary>
        /// Static, so it is shared by every orchestrator instance. In this class it is taken only
        /// around returning leases in Dispose.
        /// </summary>
        private static readonly object k_ResolverLock = new();

        /// <summary>
        /// Invoked after each successful resolver transaction in TryUpdateResolver; the constructor
        /// appends the inactive license file cleanup.
        /// </summary>
        internal Action OnResolverUpdated = () => { };

        /// <summary>
        /// Server status codes that BorrowLicenseLease passes to its caller unchanged; every other
        /// code from the borrow call is reported as 502.
        /// </summary>
        private static readonly HashSet<int> k_HttpStatusCodesToForward = new()
        {
            200, // Lease already existed
            201, // Lease created
            409, // Concurrent license usage
            400, // Bad request (also used for no retry)
            408, // Service available, but request timed out and can be retried
            429, // Too many requests (client is rate limited and can be retried after time specified by server)
            403  // Insufficient permissions
        };

        /// <summary>
        /// The floating service, replication service and resolver provider are required and throw
        /// ArgumentNullException when null; the logger and cleaner are stored as given. Subscribing
        /// to OnResolverChanged here lets any resolver transaction trigger a lease restore.
        /// </summary>
        public LicensingOrchestrator(
            Microsoft.Extensions.Logging.ILogger<LicensingOrchestrator> logger,
            IFloatingLicensingService floatingLicensingService,
            IReplicationService replicationService,
            IEntitlementResolverProvider entitlementResolverProvider,
            InactiveLicenseFileCleaner inactiveLicenseFileCleaner)
        {
            m_Logger = logger;
            FloatingLicensingService = floatingLicensingService ?? throw new ArgumentNullException(nameof(floatingLicensingService));
            m_ReplicationService = replicationService ?? throw new ArgumentNullException(nameof(replicationService));
            m_EntitlementResolverProvider = entitlementResolverProvider ?? throw new ArgumentNullException(nameof(entitlementResolverProvider));
            m_InactiveLicenseFileCleaner = inactiveLicenseFileCleaner;
            m_TrackedLeasesByToken = new ConcurrentDictionary<string, TrackedLease>(StringComparer.OrdinalIgnoreCase);
            m_ActiveSessionIds = new ConcurrentDictionary<string, byte>();
            m_ActiveEditorSessionIds = new ConcurrentDictionary<string, byte>();

            OnResolverUpdated += CleanInactiveLicenseFiles;
            m_EntitlementResolverProvider.OnResolverChanged += OnEntitlementResolverChanged;
        }

        /// <summary>
        /// Derives the lease token from the license file name by dropping its last four characters.
        /// It expects names like tokenvalue.xml, which yields tokenvalue; a name shorter than four
        /// characters makes the range throw.
        /// </summary>
        private static string ExtractTokenFromFilePath(IEntitlementGroup entitlementGroup)
        {
            const string xmlExtension = ".xml";
            var rawFileName = Path.GetFileName(entitlementGroup.Path);
            return rawFileName[..(rawFileName.Length - xmlExtension.Length)];
        }

        /// <summary>
        /// Collects the tokens of floating entitlement groups whose files were removed. Returns the
        /// first tracked lease that is still active, has a cross-process file and matches one of
        /// those tokens, or null. Contains here uses default string comparison, unlike the map's
        /// case-insensitive lookup, and the lazy token query is re-run for each tracked lease.
        /// </summary>
        private TrackedLease FindRemovedActiveTrackedLease(IEnumerable<EntitlementGroupChangeDetails> resolverChanges)
        {
            var removedEntitlementGroupChanges = resolverChanges.Where(x => x.ChangeType == EntitlementGroupChangeType.Removed).ToList();

            var removedTokens = removedEntitlementGroupChanges
                .SelectMany(x => x.EntitlementGroups)
                .Where(e => e.IsFloating)
                .Select(ExtractTokenFromFilePath);

            return m_TrackedLeasesByToken.Where(x => x.Value.IsActive
                                                     && x.Value.CrossProcessFloating?.HasFile() == true
                                                     && removedTokens.Contains(x.Value.Lease.LeaseToken)
            ).Select(x => x.Value).FirstOrDefault();
        }

        /// <summary>
        /// If no other floating entitlement groups are present (including floating fallback), request a new floating lease
        /// to restore a valid floating license.
        /// </summary>
        /// <param name="resolverChanges"></param>
        /// <param name="transaction"></param>
        private Result TryRestoreMissingFloatingLicense(IEnumerable<EntitlementGroupChangeDetails> resolverChanges, ITransaction transaction)
        {
            try
            {
                var removedTrackedLease = FindRemovedActiveTrackedLease(resolverChanges);

                if (removedTrackedLease is not null)
                {
                    m_Logger.LogInformation(
                        "Entitlement group(s) removed from {RemovedFileName}.xml. No valid floating or borrow license found. Ensure license again.",
                        removedTrackedLease.Lease.LeaseToken);

                    // Disposing and removing the lease first leaves the map without it. If no
                    // other tracked lease is active, the EnsureLicense call below then acquires a
                    // new one, blocking on it and reusing the caller's transaction.
                    CleanTrackedLease(removedTrackedLease);
                    m_TrackedLeasesByToken.Remove(removedTrackedLease.Lease.LeaseToken, out _);
                    return EnsureLicense(transaction).ConfigureAwait(false).GetAwaiter().GetResult();
                }
            }
            catch (Exception e)
            {
                // Any exception, including one from EnsureLicense, is logged and turned into a
                // failed result, so the resolver change handler does not throw.
                m_Logger.LogError(e, "Failed to restore missing floating license.");
                return Result.Fail("Failed to restore missing floating license.");
            }
            return Result.Ok();
        }

        /// <summary>
        /// As we can have multiple licensing clients, any of them could clean lease files. We need run checks in the orchestrator
        /// to fix possible lease file removals from other clients.
        /// </summary>
        private void OnEntitlementResolverChanged(IList<EntitlementGroupChangeDetails> changes, ITransaction transaction)
        {
            // Failures are only logged; nothing is reported back to the provider that raised the
            // change.
            var restoreResult = TryRestoreMissingFloatingLicense(changes, transaction);

            if (!restoreResult.Success)
            {
                m_Logger.LogError(restoreResult.Error);
            }
        }

        /// <summary>
        /// Runs through OnResolverUpdated after every successful resolver update.
        /// </summary>
        private void CleanInactiveLicenseFiles()
        {
            // Use the default license file paths to find the folders to clean up.
            m_InactiveLicenseFileCleaner.Clean(PathProviderUtility.DefaultLicenseFilePaths);
        }

        /// <summary>
        /// Initializes the resolver. If floating licensing is enabled it will filter out licenses with invalid floating information
        /// </summary>
        /// <returns>if resolver load succeeds</returns>
        public bool TryInitialize(out string errorMessage)
        {
            // Registered before TryUpdateResolver below so that the very first load already passes
            // floating and borrow files through FloatingLicenseIncludeFilter.
            m_EntitlementResolverProvider.AddLicenseFilter(FloatingLicenseIncludeFilter);

            var floatingLicensingEnabled = FloatingLicensingService.TryInitialize(out errorMessage);
            if (!floatingLicensingEnabled)
            {
                m_Logger.LogWarning("Floating licensing service disabled: {ErrorMessage}", errorMessage);
            }

            // Reusing errorMessage overwrites the floating service's message; only the warning
            // above keeps it.
            var replicationEnabled = m_ReplicationService.TryInitialize(out errorMessage);
            if (!replicationEnabled)
            {
                m_Logger.LogWarning("Licensing replication disabled: {ErrorMessage}", errorMessage);
            }

            // Floating licensing counts as enabled only when both services initialized, because
            // EnsureLicense both acquires a lease and replicates its license file.
            IsFloatingLicensingEnabled = floatingLicensingEnabled && replicationEnabled;

            if (!TryUpdateResolver(null, out errorMessage))
            {
                return false;
            }

            // Having neither floating licensing nor an active entitlement group is not treated as
            // failure: it is only logged, and true is still returned.
            if (IsFloatingLicensingEnabled || IsActiveEntitlementGroupFound)
            {
                errorMessage = null;
                return true;
            }

            m_Logger.LogWarning("Unable to find valid licenses and remote licensing service is not configured");
            return true;
        }

        private bool IsActiveEntitlementGroupFound => m_EntitlementResolverProvider.Resolver.IsCurrentlyActive();

        public bool IsFloatingLicensingEnabled { get; private set; }

        public void OnClientConnected(object sender, IPipeHandler pipeHandler)
        {
            // Every pipe connection is counted, whether or not its handshake later succeeds;
            // TryAdd ignores a duplicate id.
            m_ActiveSessionIds.TryAdd(pipeHandler.PipeContext.SessionId, 0);
        }

        public Result OnClientHandshakeSuccess(IPipeContext pipeContext, ITransaction transaction)
        {
            // Only sessions that pass the handshake are counted for returning leases. The license
            // is then ensured by blocking on EnsureLicense.
            m_ActiveEditorSessionIds.TryAdd(pipeContext.SessionId, byte.MinValue);
            return EnsureLicense(transaction).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public void OnClientDisconnected(object sender, IPipeHandler pipeHandler)
        {
            using var span = LicensingClientAnalytics.BackgroundProcessSpan(k_ProductName, nameof(OnClientDisconnected));
            m_ActiveSessionIds.TryRemove(pipeHandler.PipeContext.SessionId, out _);
            // m_ActiveSessionIds feeds only this log; returning leases depends on the editor
            // session set.
            if (m_ActiveSessionIds.Count is 0)
            {
                m_Logger.LogInformation("Last active session ended.");
            }

            // False when the session never completed a handshake or other editor sessions remain,
            // and the span is then marked unsuccessful.
            if (!TryReturnLicense(pipeHandler.PipeContext.SessionId))
            {
                span.SetExecutionResult(isSuccess: false, "", 1000);
            }
        }

        /// <summary>
        /// Removes the session and returns floating leases only when that removal empties the
        /// editor set. Example: with sessions A and B, disconnecting A returns false and keeps the
        /// leases; disconnecting B then returns them and yields true. An unknown id returns false.
        /// </summary>
        public bool TryReturnLicense(string sessionId)
        {
            if (m_ActiveEditorSessionIds.TryRemove(sessionId, out _) &&
                m_ActiveEditorSessionIds.Count is 0)
            {
                ReturnActiveFloatingLeases();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only tracked Borrow leases can be returned here. The lease is disposed after the return
        /// attempt whether or not it succeeded, but its map entry is kept. Success is read from
        /// TrackingState: ReturnLease sets Revoked on success and leaves a borrow lease's state
        /// untouched on failure, which produces ErrorLeaseReturnFailed.
        /// </summary>
        public bool TryReturnBorrowLicense(string leaseToken, out string errorMessage)
        {
            if (!m_TrackedLeasesByToken.TryGetValue(leaseToken, out var trackedLease))
            {
                errorMessage = ErrorLeaseTokenNotFound;
                return false;
            }

            if (trackedLease.Lease.LeaseType != LeaseType.Borrow)
            {
                errorMessage = ErrorLeaseNotBorrowType;
                return false;
            }

            bool result;
            try
            {
                trackedLease.ReturnLease().ConfigureAwait(false).GetAwaiter().GetResult();
                CleanTrackedLease(trackedLease);
            }
            catch (Exception ex)
            {
                errorMessage = ErrorLeaseReturnException;
                m_Logger.LogError(ex, "Exception caught while trying to return borrow lease with token '{LeaseToken}'. Details: {ErrorMessage}",
                leaseToken, ex.Message);
                return false;
            }

            result = trackedLease.TrackingState == LicenseLeaseState.Revoked;
            errorMessage = result ? null : ErrorLeaseReturnFailed;
            return result;
        }

        /// <summary>
        /// The conditions to avoid trying to set any lease are:
        /// - Floating licensing is not configured.
        /// There must be at least one lease active, because how we deal with resolver changes
        /// depends on that we have lease(s) already running.
        /// </summary>
        public async Task<Result> EnsureLicense(ITransaction transaction = null)
        {
            // A new lease is requested only when floating licensing is enabled and no tracked
            // lease is Active or AvailableForLease; otherwise the resolver is just refreshed. If
            // acquisition fails, the resolver is still refreshed and that outcome is returned.
            // After acquiring, the lease is tracked, which starts its queue, and then replicated.
            // The resolver is refreshed only if replication succeeded; otherwise Ok is returned
            // without a refresh.
            var alreadyHasActiveLease = m_TrackedLeasesByToken.Values.Any(trackedLease => trackedLease.IsActive);
            if (IsFloatingLicensingEnabled && !alreadyHasActiveLease)
            {
                m_Logger.LogDebug("Orchestrator acquiring new lease");
                var acquiredFloatingLease = await FloatingLicensingService.AcquireFloatingLease();

                if (!acquiredFloatingLease.Success)
                {
                    m_Logger.LogError("Unable to acquire floating license lease");
                    return UpdateResolver(transaction);
                }

                var licenseLease = new LicenseLease(acquiredFloatingLease.Value, LeaseType.Floating);

                GetOrTrackLease(licenseLease);

                if (await m_ReplicationService.Replicate())
                {
                    return UpdateResolver(transaction);
                }
            }
            else
            {
                return UpdateResolver(transaction);
            }

            return Result.Ok();
        }

        /// <summary>
        /// Wraps TryUpdateResolver as a Result carrying its error message.
        /// </summary>
        internal Result UpdateResolver(ITransaction transaction)
        {
            return TryUpdateResolver(transaction, out var errorMessage)
                ? Result.Ok()
                : Result.Fail(errorMessage);
        }

        /// <summary>
        /// Like UpdateResolver, but keeps the given status code and value so BorrowLicenseLease can
        /// pass the server code through.
        /// </summary>
        private ResultWithCode<T> UpdateResolverWithCode<T>(int code, T value, ITransaction transaction)
        {
            return TryUpdateResolver(transaction, out var errorMessage)
                ? Result.Ok(value, code)
                : Result.Fail<T>(code, errorMessage);
        }

        public async Task<ResultWithCode<Server.Shared.Contracts.LicenseLease>> BorrowLicenseLease(int days, ITransaction transaction = null)
        {
            // The active floating lease, if any, is captured before borrowing so it can be dropped
            // once the borrow lease exists.
            var existingFloating = m_TrackedLeasesByToken.Select(kv => kv.Value)
                .FirstOrDefault(l => l.Lease.LeaseType == LeaseType.Floating && l.IsActive);

            ResultWithCode<Server.Shared.Contracts.LicenseLease> acquiredLease;
            try
            {
                acquiredLease = await FloatingLicensingService.AcquireBorrowLease(days);
            }
            catch (Exception ex)
            {
                var errorMessage = $"Exception caught while trying to acquire borrow lease for '{days}' days. Details: {ex.Message}";
                m_Logger.LogError(ex, errorMessage);
                return Result.Fail<Server.Shared.Contracts.LicenseLease>(500, errorMessage);
            }

            // An exception from the service was already answered with 500 above. Here a code
            // outside the forwarded set maps to 502; for example 404 becomes 502 while 409 stays
            // 409.
            var resultCode = k_HttpStatusCodesToForward.Contains(acquiredLease.Code) ? acquiredLease.Code : 502;

            if (!acquiredLease.Success)
            {
                return Result.Fail<Server.Shared.Contracts.LicenseLease>(resultCode, acquiredLease.Error);
            }

            // Borrow leases are tracked without a queue or renewal schedule.
            GetOrTrackLease(new LicenseLease(acquiredLease.Value, LeaseType.Borrow));

            var replicated = await m_ReplicationService.Replicate();
            // The floating lease is dropped even when replication failed. Its license file is
            // deleted and it is marked Revoked so the filter and EnsureLicense ignore it, then it
            // is disposed. No server release call is made for it here.
            if (existingFloating != null)
            {
                RemoveLicenseFileByLease(existingFloating.Lease.LeaseToken);

                existingFloating.TrackingState = LicenseLeaseState.Revoked;
                CleanTrackedLease(existingFloating);
            }
            // Without a replicated borrow license file the call fails with 500, even though the
            // lease was acquired and is tracked.
            return replicated
                ? UpdateResolverWithCode(resultCode, acquiredLease.Value, transaction)
                : Result.Fail<Server.Shared.Contracts.LicenseLease>(500, "Could not download borrowed license. Please try again later, or contact your administrator if the problem persists.");
        }

        /// <summary>
        /// Picks the first default license file path containing the token; First throws when none
        /// does. For up to 2000 ms it keeps trying to delete that file, ignoring errors, until the
        /// file no longer exists. If the file is still there after the timeout, it returns without
        /// error.
        /// </summary>
        private static void RemoveLicenseFileByLease(string leaseToken)
        {
            var licenseFilePath = PathProviderUtility.DefaultLicenseFilePaths.First(f => f.Contains(leaseToken));
            SpinWait.SpinUntil(() =>
            {
                try
                {
                    File.Delete(licenseFilePath);
                }
                catch
                {
                    // ignored
                }

                return !File.Exists(licenseFilePath);
            }, 2000);
        }

        /// <summary>
        /// Decides which license files the resolver may load. Floating and Borrow files need a
        /// lease token and enabled floating licensing. If any entitlement group is valid now, a
        /// borrow file is admitted when its tracked lease is active, and a floating file when
        /// ShouldLoadInResolver agrees. Files with no currently valid group pass only if they carry
        /// revocations; otherwise their token is untracked and they fail as Expired.
        /// </summary>
        private Result FloatingLicenseIncludeFilter(UnityLicense unityLicense)
        {
            // We shouldn't log any errors for non floating nor borrowed licenses. This filter function
            // will be called for other license types, like UnityLicensingRefresh, UnifiedLicensing, etc.
            if (unityLicense.LicenseType != Xml.Schema.LicenseType.Floating &&
                unityLicense.LicenseType != Xml.Schema.LicenseType.Borrow)
            {
                return Result.Ok();
            }

            if (string.IsNullOrWhiteSpace(unityLicense.LeaseToken))
            {
                m_Logger.LogError("{LicenseType:G} license should not have an empty lease token", unityLicense.LicenseType);
                return Result.Fail(EntitlementGroupError.MissingLease.ToString());
            }

            if (!IsFloatingLicensingEnabled)
            {
                m_Logger.LogInformation("Ignoring license: this license is a '{LicenseType:G}' license but the server information is not found in the configuration", unityLicense.LicenseType);
                return Result.Fail(EntitlementGroupError.InvalidOfflineMode.ToString());
            }

            if (unityLicense.EntitlementGroups.Any(group => group.IsValidAt(DateTime.UtcNow)))
            {
                if (unityLicense.LicenseType == Xml.Schema.LicenseType.Borrow)
                {
                    // A borrow file seen for the first time becomes a tracked lease in Active
                    // state, so it passes. An existing entry in Revoked or Unknown state is
                    // returned unchanged and rejected.
                    if (GetOrTrackLeaseFromLicense(unityLicense).IsActive)
                    {
                        return Result.Ok();
                    }
                }
                else if (ShouldLoadInResolver(unityLicense.LeaseToken))
                {
                    return Result.Ok();
                }

                m_Logger.LogInformation("Ignoring license: token {LeaseToken} is not marked as active", unityLicense.LeaseToken);
                return Result.Fail(EntitlementGroupError.InvalidState.ToString());
            }

            // This could be a fallback license file
            if (unityLicense.Revocations.Any())
            {
                // Admitted without touching the tracked lease, unlike the expired case below.
                return Result.Ok();
            }

            // We remove this token (if it was tracked) to avoid keeping an upcoming
            // valid date range in the resolver. We want to keep one single source of truth
            RemoveTrackedLease(unityLicense.LeaseToken);
            // Reached for a Floating or Borrow file whose groups are all outside their validity
            // window and that carries no revocations. Its tracked entry was removed just above,
            // without a server return.
            m_Logger.LogInformation("Ignoring license: token {unityLicense.LeaseToken}, type {unityLicense.LicenseType:G}. Lease is expired", unityLicense.LeaseToken, unityLicense.LicenseType);
            return Result.Fail(EntitlementGroupError.Expired.ToString());
        }

        /// <summary>
        /// Without a caller transaction, a local one is opened with an Unknown update source and
        /// disposed right after executing. OnResolverUpdated runs only after a successful execute.
        /// On an exception the method logs, puts the message into errorMessage and returns false.
        /// </summary>
        public bool TryUpdateResolver(ITransaction transaction, out string errorMessage)
        {
            errorMessage = null;

            try
            {
                Result result;
                if (transaction is null)
                {
                    using var localTransaction = m_EntitlementResolverProvider.BeginTransaction(updateResolverSource: UpdateResolverSource.Unknown);
                    result = localTransaction.Execute();
                }
                else
                {
                    result = transaction.Execute();
                }

                if (result.Success)
                {
                    OnResolverUpdated();
                }
                else
                {
                    errorMessage = result.Error;
                }
            }
            catch (Exception e)
            {
                errorMessage = $"An error occurred while updating resolvers: {e.Message}";
                m_Logger.LogError(e, "An error occurred while updating resolvers: {ErrorMessage}", e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The client is or is about to be a lease holder.
        /// </summary>
        private bool ShouldLoadInResolver(string token)
        {
            // If the client revoked the license itself, the filter must catch that case
            if (m_TrackedLeasesByToken.TryGetValue(token, out var lease) && lease.TrackingState is LicenseLeaseState.Revoked)
            {
                m_Logger.LogInformation("{Token} was revoked earlier. Filtered out of resolver", token);
                return false;
            }

            // Checked after the local revoke test, so a token this client revoked stays filtered
            // out even while a cross-process queue still lists it. IsTracked is called on the
            // type, not on a tracked lease, so it also admits tokens this client has not tracked
            // itself.
            if (CrossProcessFloating.IsTracked(token))
            {
                m_Logger.LogInformation("{Token} is tracked by a licensing client. Load up in resolver", token);
                return true;
            }

            m_Logger.LogInformation("{Token} is unknown. Filtered out of resolver", token);
            return false;
        }

        /// <summary>
        /// Returns an existing entry unchanged, whatever its state. A lease is built from the file
        /// only when the token is unknown.
        /// </summary>
        private TrackedLease GetOrTrackLeaseFromLicense(UnityLicense license)
        {
            if (m_TrackedLeasesByToken.TryGetValue(license.LeaseToken, out var existingTrackedLease))
            {
                return existingTrackedLease;
            }

            var licenseLease = LicenseLease.FromUnityLicense(license);

            return GetOrTrackLease(licenseLease);
        }

        /// <summary>
        /// An existing entry in Revoked or Unknown state is disposed and replaced when the incoming
        /// lease is not Revoked. Any other existing entry is kept and the incoming lease is
        /// discarded. Example: a token returned earlier (Revoked) and later acquired again gets a
        /// fresh tracked lease with a new queue.
        /// </summary>
        private TrackedLease GetOrTrackLease(LicenseLease lease)
        {
            var leaseToken = lease.LeaseToken;

            if (m_TrackedLeasesByToken.TryGetValue(leaseToken, out var t))
            {
                if ((t.TrackingState is LicenseLeaseState.Revoked || t.TrackingState is LicenseLeaseState.Unknown) && lease.State is not LicenseLeaseState.Revoked)
                {
                    t.Dispose();
                    var nt = CreateAndStartTracking(lease);
                    m_TrackedLeasesByToken[leaseToken] = nt;
                    return nt;
                }

                return t;
            }

            var trackedLease = CreateAndStartTracking(lease);
            m_TrackedLeasesByToken[leaseToken] = trackedLease;
            return trackedLease;
        }

        /// <summary>
        /// OnRevoke is subscribed before Start so the handler is in place before the queue can
        /// trigger renewals that may raise Revoked.
        /// </summary>
        private TrackedLease CreateAndStartTracking(LicenseLease lease)
        {
            var trackedLease = new TrackedLease(lease, FloatingLicensingService, m_Logger);
            trackedLease.Revoked += OnRevoke;
            trackedLease.Start();
            return trackedLease;
        }

        /// <summary>
        /// Disposes the lease but keeps its map entry, now Revoked, so EnsureLicense sees no active
        /// lease and acquires another. EnsureLicense is not awaited: OnRevoke returns at once and
        /// its Result is discarded.
        /// </summary>
        public void OnRevoke(TrackedLease trackedLease)
        {
            CleanTrackedLease(trackedLease);
            EnsureLicense(null);
        }

        /// <summary>
        /// Detaches the orchestrator and disposes the lease without touching the map. Callers that
        /// want the entry gone must remove it themselves, as TryRestoreMissingFloatingLicense does.
        /// </summary>
        private void CleanTrackedLease(TrackedLease trackedLease)
        {
            trackedLease.Revoked -= OnRevoke;
            trackedLease.Dispose();
        }

        private void RemoveTrackedLease(string leaseToken)
        {
            // Unknown tokens are ignored. Only the Scheduler is disposed before the entry is
            // removed, and the lease is not returned to the server.
            if (!m_TrackedLeasesByToken.TryGetValue(leaseToken, out var foundLease))
            {
                return;
            }

            // Signals the Scheduler to stop trying to renew this lease
            foundLease.Scheduler?.Dispose();

            m_TrackedLeasesByToken.Remove(leaseToken, out _);

            // Don't return the lease.  This is a scenario where the lease is
            // no longer valid either because it's expired or the license manager
            // has marked some entitlement as not allowed.  In either case, a lease
            // client for that entitlement can not koose the lease, so no need to
            // tell FLS that it is giving up a lease.  Fortunately, the lease should
            // be left to the process that owns it to manage and return to FLS when
            // it is finished using it.

            m_Logger.LogInformation("Removed inactive floating lease token from renew scheduler: {LeaseToken}", leaseToken);
        }

        /// <summary>
        /// Stops renewal for every tracked lease, borrow ones included. It then returns each
        /// floating lease not already Revoked on the thread pool and blocks until all finish.
        /// Entries stay in the map with whatever state ReturnLease set, and an exception from any
        /// return is rethrown by GetResult.
        /// </summary>
        private void ReturnActiveFloatingLeases()
        {
            m_Logger.LogDebug("Orchestrator try to return floating leases");
            var tasks = new List<Task>();
            foreach (var trackedLease in m_TrackedLeasesByToken.Values)
            {
                // Signals the Scheduler to stop trying to renew this lease
                trackedLease.Scheduler?.Dispose();

                if (trackedLease.TrackingState is not LicenseLeaseState.Revoked &&
                    trackedLease.Lease.LeaseType is LeaseType.Floating)
                {
                    tasks.Add(Task.Run(trackedLease.ReturnLease));
                }
            }

            Task.WhenAll(tasks).ConfigureAwait(false).GetAwaiter().GetResult();
            m_Logger.LogDebug("Orchestrator try to return floating leases finished");
        }

        public void Dispose()
        {
            // Returns floating leases under the static lock; tracked leases are neither disposed
            // nor removed from the map here.
            m_Logger.LogDebug("Orchestrator disposing");
            using var span = LicensingClientAnalytics.BackgroundProcessSpan(k_ProductName, nameof(Dispose));
            lock (k_ResolverLock)
            {
                ReturnActiveFloatingLeases();
            }
        }
    }
}
