/*
 * Keeps the current entitlement resolver for the licensing client, rebuilds it from license files
 * on disk, and tells listeners what changed. A rebuild is wrapped in a transaction: UpdateResolver
 * either builds a composite resolver from the mapped ULF and Unity license files, or takes one
 * passed in, then diffs all entitlement groups against the last snapshot. It raises
 * OnResolverChanged only when that diff is non-empty. The constructor subscribes the analytics and
 * notification handler to that event. After the first update, background directory watchers are
 * started once; file changes that are newer than what is loaded trigger another transaction.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Analytics;
using Unity.Licensing.Client.Configuration;
using Unity.Licensing.Client.Configuration.PathProviders;
using Unity.Licensing.Client.Extensions;
using Unity.Licensing.Client.Services.Helpers;
using Unity.Licensing.Client.Services.Notification;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.License;
using Unity.Licensing.EntitlementResolver.License.Xml.Schema;
using Unity.Licensing.EntitlementResolver.Ulf;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Ipc.Notifications;
using Unity.Licensing.Platform;
using Unity.Licensing.Platform.FileSystem;
using Path = System.IO.Path;

namespace Unity.Licensing.Client.Services;

public sealed partial class EntitlementResolverProvider : IEntitlementResolverProvider, IDisposable
{
    private readonly ILoggerFactory m_LoggerFactory;
    private readonly ILogger<EntitlementResolverProvider> m_Logger;
    /// <summary>
    /// Every filter must pass for a license to be used. The list starts with DefaultFilter, and
    /// AddLicenseFilter appends to it; filters only take effect on the next rebuild.
    /// </summary>
    private IList<Func<UnityLicense, Result>> m_Filters;
    private readonly IFileSystem m_FileSystem;
    private readonly IContextValidator m_ContextValidator;
    private readonly IRunningOptions m_RunningOptions;
    private readonly LicenseFilesMapper m_LicenseFilesMapper;
    private DirectoryWatcher m_UlfWatcher;
    private DirectoryWatcher m_CommonEntitlementWatcher;
    private DirectoryWatcher m_UserEntitlementWatcher;
    /// <summary>
    /// Snapshot of the groups reported by the previous notification. NotifyResolverChanged diffs
    /// against it and then replaces it, so each change is reported once.
    /// </summary>
    private IList<IEntitlementGroup> m_LastLoadedEntitlementGroups;
    private readonly INotificationHub m_NotificationHub;
    public IResolver Resolver { get; set; }

    /// <summary>
    /// Groups rejected during the last BuildResolvers run: unmapped files, licenses that failed a
    /// filter, and groups the Unity resolver dropped. When a resolver is passed in directly, this
    /// keeps its previous value.
    /// </summary>
    internal IReadOnlyCollection<IEntitlementGroup> FilteredOut { get; private set; } = new List<IEntitlementGroup>();

    /// <summary>
    /// Starts true unless watchers are disabled. InitWatchers clears it under the lock, so at most
    /// one initialization attempt happens, even if it fails.
    /// </summary>
    internal bool ShouldInitWatchers { get; private set; }
    private const string k_DirWatcherDefaultFilter = "*.xml";


    public EntitlementResolverProvider(
        ILoggerFactory loggerFactory,
        IFileSystem fileSystem,
        LicenseFilesMapper licenseFilesMapper,
        IContextValidator contextValidator,
        IRunningOptions runningOptions,
        INotificationHub notificationHub = null)
    {
        m_LoggerFactory = loggerFactory;
        m_Logger = loggerFactory.CreateLogger<EntitlementResolverProvider>();
        m_FileSystem = fileSystem;
        m_ContextValidator = contextValidator;
        m_LicenseFilesMapper = licenseFilesMapper;
        m_RunningOptions = runningOptions;

        m_Filters = new List<Func<UnityLicense, Result>>();
        AddLicenseFilter(DefaultFilter);

        // When this is false, UpdateResolver never starts the watcher thread, so file changes on
        // disk are not picked up automatically.
        ShouldInitWatchers = !m_RunningOptions.DisableFileWatcher;
        m_NotificationHub = notificationHub;

        if (m_RunningOptions.DisableFileWatcher)
        {
            m_Logger.LogWarning("File watchers are disabled via `disable-file-watcher` CLI option or `UNITY_LICENSING_DISABLE_FILE_WATCHER` env var");
        }

        // Added here, before any outside subscriber can exist, so it is the first handler the
        // event invokes.
        OnResolverChanged += SendAnalyticsAndNotifications;
    }

    public ITransaction BeginTransaction(
        IEnumerable<string> licenseFiles = null,
        IResolver resolver = null,
        UpdateResolverSource source = UpdateResolverSource.Unknown,
        int timeoutMs = 0)
    {
        // The update is deferred into a callback handed to the transaction together with the
        // timeout. The transaction argument of UpdateResolver is left at its default here.
        return new Transaction(
            () => UpdateResolver(licenseFiles, resolver, source),
            timeoutMs,
            m_Logger);
    }

    /// <summary>
    /// Checks only client licenses; any other type, or a client license carrying revocations,
    /// passes unchanged. Checks stop at the first failure, in this order: end date expired, update
    /// date expired, start date in the future. The error text is the enum name, so
    /// AddValidationErrorToEntitlementGroup can parse it back. Example: a client license without
    /// revocations whose only group has ValidFrom one day after UtcNow fails with
    /// InvalidDisabledDate.
    /// </summary>
    public static Result DefaultFilter(UnityLicense unityLicense)
    {
        if (unityLicense.LicenseType != LicenseType.Client)
        {
            return Result.Ok();
        }

        if (unityLicense.Revocations.Any())
        {
            return Result.Ok();
        }

        if (unityLicense.EntitlementGroups.Any(group => group.IsEndDateExpired()))
        {
            return Result.Fail(EntitlementGroupError.InvalidDateRangeEnded.ToString());
        }

        if (unityLicense.EntitlementGroups.Any(group => group.IsUpdateDateExpired()))
        {
            return Result.Fail(EntitlementGroupError.UpdateNeededExpired.ToString());
        }

#pragma warning disable CS0618 // Type or member is obsolete
        if (unityLicense.EntitlementGroups.Any(group => group.ValidFrom.HasValue && group.ValidFrom.Value > DateTime.UtcNow))
        {
            return Result.Fail(EntitlementGroupError.InvalidDisabledDate.ToString());
        }
#pragma warning restore CS0618 // Type or member is obsolete

        return Result.Ok();
    }

    /// <summary>
    /// Returns an empty sequence before the first successful build. Validation errors are
    /// recomputed for each live group on every call, and filtered-out groups follow the live ones.
    /// </summary>
    public IEnumerable<IEntitlementGroup> GetAllEntitlementGroupsDetails()
    {
        if (Resolver == null)
        {
            return Enumerable.Empty<IEntitlementGroup>();
        }

        var entitlementGroups = Resolver.GetAllEntitlementGroups().ToList();
        foreach (var group in entitlementGroups)
        {
            m_ContextValidator.ComputeValidationErrors(group);
        }

        return entitlementGroups.Concat(FilteredOut);
    }

    public void AddLicenseFilter(Func<UnityLicense, Result> filter)
    {
        m_Filters.Add(filter);
    }

    /// <summary>
    /// A supplied resolver replaces the current one without reading any files. Otherwise, the
    /// resolver is rebuilt from licenseFiles, or from the default paths when that is null or empty.
    /// Any exception is logged and returned as a failed Result. Because BuildResolvers assigns
    /// Resolver and FilteredOut only at its end, a failed build leaves the previous ones in place.
    /// </summary>
    private Result UpdateResolver(IEnumerable<string> licenseFiles = null, IResolver resolver = null,
        UpdateResolverSource source = UpdateResolverSource.Unknown, ITransaction transaction = null)
    {
        try
        {
            if (resolver == null)
            {
                BuildResolvers(licenseFiles);
            }
            else
            {
                Resolver = resolver;
            }

            NotifyResolverChanged(source, transaction);

            // A new thread is started on each update while the flag is set. The lock and flag in
            // InitWatchers make every thread after the first one return at once.
            if (ShouldInitWatchers)
            {
                new Thread(InitWatchers).Start();
            }
        }
        catch (Exception e)
        {
            string errorMessage = "An error occurred while building resolver: " + e.Message;
            m_Logger.LogError(e, errorMessage);
            return Result.Fail(e.Message);
        }

        return Result.Ok();
    }

    public event Action<IList<EntitlementGroupChangeDetails>, ITransaction> OnResolverChanged;

    private void NotifyResolverChanged(UpdateResolverSource updateResolverSource, ITransaction transaction)
    {
        var entitlementGroups = GetAllEntitlementGroupsDetails().ToList();
        // The current set and the previous snapshot are compared with the update source attached
        // to the changes. The snapshot is replaced even when nothing differs.
        var entitlementGroupsDiffs = entitlementGroups.Diff(m_LastLoadedEntitlementGroups, updateResolverSource).ToList();
        m_LastLoadedEntitlementGroups = entitlementGroups;
        if (entitlementGroupsDiffs.Any())
        {
            // invoke this method to get latest license details and broadcast that license details have changed.
            NotifyResolverChanged(entitlementGroupsDiffs, transaction);
        }
    }

    /// <summary>
    /// For each group in each change, analytics are sent for the listed reasons. Each group then
    /// goes into at most one of two batches: expired, or otherwise update. Example: two groups
    /// whose reason is Revoked send two loaded events and produce one LicenseUpdateNotification
    /// with two details.
    /// </summary>
    private void SendAnalyticsAndNotifications(IList<EntitlementGroupChangeDetails> entitlementGroupsDiffs, ITransaction transaction)
    {
        var updateNotificationDetails = new List<LicenseUpdateNotificationDetails>();
        var licenseExpiredNotificationDetails = new List<LicenseExpiredNotificationDetails>();
        foreach (var entitlementGroupChangeDetails in entitlementGroupsDiffs)
        {
            foreach (var group in entitlementGroupChangeDetails.EntitlementGroups)
            {
                if (ShouldSendAnalytics(entitlementGroupChangeDetails))
                {
                    // Binding errors are reported only when the group failed binding and its
                    // context either lacks key support or does not validate.
                    if (group.ValidationErrors?.Contains(EntitlementGroupError.BindingFailed) ?? false)
                    {
                        var contextValidation = m_ContextValidator.GetContextValidation(group);
                        if (contextValidation.NoLicenseContextKeySupported || !contextValidation.IsValid)
                        {
                            LicensingClientAnalytics.SendBindingErrors(contextValidation);
                        }
                    }

                    LicensingClientAnalytics.SendEntitlementGroupLoadedEvent(group, entitlementGroupChangeDetails.ChangeReason);
                }

                if (ShouldSendLicenseExpiredNotification(entitlementGroupChangeDetails.ChangeReason, group.LicenseType))
                {
                    licenseExpiredNotificationDetails.Add(new LicenseExpiredNotificationDetails
                    {
                        EntitlementGroupId = group.Identifier,
                        ProductName = group.ProductName,
                        Reason = entitlementGroupChangeDetails.ChangeReason.ToString("G"),
                        EndDate = entitlementGroupChangeDetails.ChangeReason == EntitlementGroupChangeReason.EntitlementGroupEndDateExpired ? group.ValidTo.Value.ToIso() : group.UpdateDate.Value.ToIso()
                    });
                }
                else if (ShouldSendLicenseUpdateNotification(entitlementGroupChangeDetails))
                {
                    updateNotificationDetails.Add(new LicenseUpdateNotificationDetails
                    {
                        EntitlementGroupId = group.Identifier,
                        ProductName = group.ProductName,
                        UpdateType = entitlementGroupChangeDetails.ChangeType.ToString("G"),
                        Reason = entitlementGroupChangeDetails.ChangeReason.ToString("G")
                    });
                }
            }
        }

        // Send License Expired and License Update(s) notifications.
        if (updateNotificationDetails.Any() || licenseExpiredNotificationDetails.Any())
        {
            // At most two notifications are sent, each carrying the whole batch. If no hub was
            // given to the constructor, a warning is logged and nothing is sent.
            Task.Run(() => // wraps in a Task so non-blocking.
            {
                if (m_NotificationHub == null)
                {
                    m_Logger.LogWarning("Notifications hub is not initialized. LicenseUpdateNotification notification will not be sent.");
                    return;
                }
                if (updateNotificationDetails.Any())
                {
                    m_NotificationHub.SendNotification(new LicenseUpdateNotification { Details = updateNotificationDetails.ToArray() });
                }
                if (licenseExpiredNotificationDetails.Any())
                {
                    m_NotificationHub.SendNotification(new LicenseExpiredNotification { Details = licenseExpiredNotificationDetails.ToArray() });
                }
            });
        }
    }

    private void BuildResolvers(IEnumerable<string> licenseFiles = null)
    {
        List<IEntitlementGroup> filteredOut = new List<IEntitlementGroup>();
        // A null or empty list falls back to the default license paths, so a rebuild always scans
        // some location.
        if (licenseFiles == null || !licenseFiles.Any())
        {
            licenseFiles = PathProviderUtility.DefaultLicenseFilePaths;
        }

        var mapped = m_LicenseFilesMapper.MapLicenseFilesToResult(licenseFiles, false);

        // Files the mapper could not turn into licenses still show up to callers, as invalid
        // groups built from each key and value pair.
        filteredOut.AddRange(mapped.NotMappedLicenses.Select(x => new InvalidEntitlementGroup(x.Key, x.Value)));

        m_Logger.LogInformation("Rebuilding resolvers from local files:  {LicenseFiles}", licenseFiles);

        var stopwatch = Stopwatch.StartNew();
        var compResolver = new CompositeResolver();
        // The ULF resolver is added even when no ULF license was mapped; only the Unity license
        // resolver is optional.
        var ulf = BuildUlfResolver(mapped.UlfLicense);
        compResolver.ChildResolvers.Add(ulf);

        var uln = BuildResolver(mapped.Licenses, m_Filters, filteredOut);
        if (uln != null)
        {
            compResolver.ChildResolvers.Add(uln);
        }

        // The count is the Unity licenses plus one when a ULF license was found.
        m_Logger.LogInformation("Processed {ProcessedLicenseCount} license files in {stopwatch.Elapsed}", mapped.Licenses.Count + (mapped.UlfLicense == null ? 0 : 1), stopwatch.Elapsed);
        Resolver = compResolver;
        FilteredOut = filteredOut;
    }

    private UlfLicenseResolver BuildUlfResolver(UlfLicense ulfLicense)
    {
        if (ulfLicense != null)
        {
            m_Logger.LogInformation("Processing ULF license {UlfLicense.Path}", ulfLicense.Path);
            if (ulfLicense.IsInGracePeriod())
            {
                // The grace period shown in the log ends seven days after the ULF stop date.
                var endGraceDate = ulfLicense.StopDate.Value.AddDays(7);
                m_Logger.LogWarning(
                    "License {SerialMasked} is in grace period. Renew before {EndDate:s} to continue working without interruption",
                    ulfLicense.SerialMasked, endGraceDate);
            }
        }

        return new UlfLicenseResolver(ulfLicense, m_ContextValidator);
    }

    /// <summary>
    /// All filters run on every license, because the results are materialized before they are
    /// checked. A license is kept only if each result succeeds. Otherwise, each failing error is
    /// attached to all of its groups and those groups go to filteredOut. Returns null when no
    /// license survives, and the caller then adds no Unity resolver.
    /// </summary>
    public UnityLicenseResolver BuildResolver(
        IEnumerable<UnityLicense> licenses,
        IList<Func<UnityLicense, Result>> filters,
        List<IEntitlementGroup> filteredOut)
    {
        var validLicenses = new List<UnityLicense>();
        foreach (var unityLicense in licenses)
        {
            m_Logger.LogInformation("Processing license {UnityLicense.Path}", unityLicense.Path);

            var results = filters.Select(x => x(unityLicense)).ToList();

            if (results.All(x => x.Success))
            {
                validLicenses.Add(unityLicense);
            }
            else
            {
                var errors = results.Where(x => !x.Success).Select(x => x.Error).ToList();
                AddValidationErrorToEntitlementGroup(unityLicense, errors);
                filteredOut.AddRange(unityLicense.EntitlementGroups);
                m_Logger.LogWarning(
                    "Ignoring license: this license does not contain any currently valid entitlement nor any revocation ({Errors})",
                    errors);
            }
        }

        if (validLicenses.Count == 0)
        {
            const string resolverType = nameof(UnityLicenseResolver);
            m_Logger.LogDebug("Found no valid unity license files, skipping resolver: {ResolverType}", resolverType);
            return null;
        }

        var unityLicenseResolver = new UnityLicenseResolver(m_LoggerFactory.CreateLogger<UnityLicenseResolver>(), validLicenses, m_ContextValidator);
        // The resolver can reject individual groups of otherwise valid licenses; those groups are
        // added to filteredOut too.
        filteredOut.AddRange(unityLicenseResolver.FilteredOutEntitlementGroups);

        return unityLicenseResolver;
    }
    private static void AddValidationErrorToEntitlementGroup(UnityLicense license, List<string> errors)
    {
        foreach (var entitlementGroup in license.EntitlementGroups)
        {
            foreach (var error in errors)
            {
                // Error strings come from filter results. DefaultFilter produces enum names, so
                // they parse back to the same value.
                Enum.TryParse(error, out EntitlementGroupError errorType);
                entitlementGroup.ValidationErrors.Add(errorType);
            }
        }
    }

    private static readonly object k_WatchersLock = new object();

    /// <summary>
    /// Runs on a background thread. The lock serializes concurrent starts, and the finally block
    /// clears the flag whether the setup succeeded or threw.
    /// </summary>
    private void InitWatchers()
    {
        lock (k_WatchersLock)
        {
            if (!ShouldInitWatchers)
            {
                return;
            }

            try
            {
                // ULF files are watched in the common directory; XML license files are watched in
                // the licenses folder under both the common and the user directories.
                m_UlfWatcher = InitDirectoryWatcher(UnityPaths.UnityCommonDirectory, "*.ulf");
                m_CommonEntitlementWatcher = InitDirectoryWatcher(
                    Path.Combine(UnityPaths.UnityCommonDirectory, "licenses"),
                    k_DirWatcherDefaultFilter);
                m_UserEntitlementWatcher = InitDirectoryWatcher(
                    Path.Combine(UnityPaths.UnityUserDirectory, "licenses"),
                    k_DirWatcherDefaultFilter);
            }
            catch (Exception ex)
            {
                m_Logger.LogError(ex, "Exception while initializing file watchers:{Message}", ex.Message);
            }
            finally
            {
                ShouldInitWatchers = false;
            }
         }
    }

    /// <summary>
    /// Reasons not listed here are neither counted in analytics nor trigger binding-error reports.
    /// </summary>
    private static bool ShouldSendAnalytics(EntitlementGroupChangeDetails entitlementGroupChangeDetails)
    {
        switch (entitlementGroupChangeDetails.ChangeReason)
        {
            case EntitlementGroupChangeReason.EntitlementGroupLoaded:
            case EntitlementGroupChangeReason.EntitlementGroupBindingFailed:
            case EntitlementGroupChangeReason.EntitlementGroupUnauthorized:
            case EntitlementGroupChangeReason.EntitlementGroupRevoked:
            case EntitlementGroupChangeReason.EntitlementGroupInvalidDateRange:
            case EntitlementGroupChangeReason.EntitlementGroupInvalidDate:
            case EntitlementGroupChangeReason.EntitlementGroupNeedUpdate:
            case EntitlementGroupChangeReason.EntitlementGroupEndDateExpired:
            case EntitlementGroupChangeReason.EntitlementGroupUpdateDateExpired:
                return true;
        }

        return false;
    }

    /// <summary>
    /// Expiry reasons are absent here. They are handled by ShouldSendLicenseExpiredNotification,
    /// which the caller checks first.
    /// </summary>
    private static bool ShouldSendLicenseUpdateNotification(EntitlementGroupChangeDetails changeDetails)
    {
        switch (changeDetails.ChangeReason)
        {
            case EntitlementGroupChangeReason.EntitlementGroupBindingFailed:
            case EntitlementGroupChangeReason.EntitlementGroupInvalidDateRange:
            case EntitlementGroupChangeReason.EntitlementGroupInvalidDate:
            case EntitlementGroupChangeReason.EntitlementGroupNeedUpdate:
            case EntitlementGroupChangeReason.EntitlementGroupRevoked:
                return true;
        }

        return false;
    }

    /// <summary>
    /// Requires a known license type: a group with no type never produces an expired notification,
    /// and other types fall through to the update check.
    /// </summary>
    private static bool ShouldSendLicenseExpiredNotification(EntitlementGroupChangeReason changeReason, LicenseType? licenseType)
    {
        if ((changeReason == EntitlementGroupChangeReason.EntitlementGroupEndDateExpired ||
            changeReason == EntitlementGroupChangeReason.EntitlementGroupUpdateDateExpired) &&
            licenseType.HasValue)
        {
            return licenseType.Value == LicenseType.Client;
        }

        return false;
    }

    /// <summary>
    /// Returns null when the directory is missing or the watcher cannot be created. Dispose
    /// tolerates null fields, so one missing folder does not stop the other watchers.
    /// </summary>
    private DirectoryWatcher InitDirectoryWatcher(string dir, string filter)
    {
        var label = Path.Combine(dir, filter);
        if (!Directory.Exists(dir))
        {
            m_Logger.LogDebug("Skipping directory watcher for: {Label}. Directory doesn't exist", label);
            return null;
        }

        try
        {
            m_Logger.LogDebug("Starting directory watcher: {Label}", label);
            var watcher = new DirectoryWatcher(m_FileSystem, dir, filter);
            watcher.OnDirectoryUpdate += OnLicenseDirUpdate;
            return watcher;
        }
        catch (Exception ex)
        {
            m_Logger.LogError(ex, "Unable to start directory watcher for: {Label}", label);
        }

        return null;
    }

    private void OnLicenseDirUpdate(object sender, DirectoryUpdateEventArgs directoryUpdateEventArgs)
    {
        // The transaction is created for every event but only executed when a file is newer than
        // what the resolver holds. Disposing it unexecuted skips the reload.
        using var transaction = BeginTransaction();
        if (NeedUpdate(directoryUpdateEventArgs))
        {
            m_Logger.LogInformation("License file change detected. Reloading the resolver");
            transaction.Execute();
        }
        else
        {
            m_Logger.LogDebug("License file change detected but all files are up to date. Skipping resolver reload");
        }
    }

    /// <summary>
    /// Builds a map from path to last update time for the loaded groups. When several groups share
    /// a path, the last one seen wins. An added or updated file forces a reload if its path is
    /// unknown or its write time is later. Example: a loaded time of T and a file write time of T
    /// is ignored, but anything after T reloads. A deletion forces a reload only for a path that is
    /// currently loaded.
    /// </summary>
    private bool NeedUpdate(DirectoryUpdateEventArgs directoryUpdateEventArgs)
    {
        Dictionary<string, DateTime> updateTimes = new();
        foreach (var entitlementGroup in Resolver.GetAllEntitlementGroups())
        {
            updateTimes[entitlementGroup.Path] = entitlementGroup.LastUpdateTime;
        }

        foreach (var addedFile in directoryUpdateEventArgs.AddedFiles)
        {
            if (!updateTimes.TryGetValue(addedFile.FullName, out var lastUpdateTime) || lastUpdateTime < addedFile.LastWriteTimeUtc)
            {
                return true;
            }
            m_Logger.LogDebug("Ignoring added file: {AddedFile}: already loaded latest version", addedFile);
        }

        if (directoryUpdateEventArgs.DeletedFiles.Any(deletedFile => updateTimes.ContainsKey(deletedFile)))
        {
            m_Logger.LogDebug("Files deleted: {Deleted}", string.Join(", ", directoryUpdateEventArgs.DeletedFiles));
            return true;
        }

        foreach (var updatedFile in directoryUpdateEventArgs.UpdateFiles)
        {
            if (!updateTimes.TryGetValue(updatedFile.FullName, out var lastUpdateTime) || lastUpdateTime < updatedFile.LastWriteTimeUtc)
            {
                return true;
            }
            m_Logger.LogDebug("Ignoring updated file: {UpdateFile}: already loaded latest version", updatedFile);
        }

        return false;
    }

    /// <summary>
    /// Handler exceptions are logged here instead of propagating, so UpdateResolver still reports
    /// success after the resolver itself was replaced.
    /// </summary>
    private void NotifyResolverChanged(IList<EntitlementGroupChangeDetails> changes, ITransaction transaction)
    {
        try
        {
            OnResolverChanged?.Invoke(changes, transaction);
        }
        catch (Exception e)
        {
            string errorMessage = "An error occurred while notifying resolver updated: " + e.Message;
            m_Logger.LogError(e, errorMessage);
        }
    }

    /// <summary>
    /// Only the three watchers are released. Unsubscribing from the event is not needed, because
    /// the handler belongs to this instance.
    /// </summary>
    public void Dispose()
    {
        m_UlfWatcher?.Dispose();
        m_CommonEntitlementWatcher?.Dispose();
        m_UserEntitlementWatcher?.Dispose();
    }
}
