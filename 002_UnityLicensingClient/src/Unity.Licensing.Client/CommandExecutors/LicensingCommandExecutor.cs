/*
 * Runs one floating-licensing command-line action against the licensing service and writes
 * progress and errors as plain text to the given writer. RunAsync first initializes the floating
 * licensing service and then the replication service. GetAction then picks a single action from
 * the options in a fixed priority order. The chosen delegate runs inside an analytics span that
 * records its exit code, success flag and error. The acquire and borrow flows download license
 * files inside a resolver transaction and then read entitlement group details back from the
 * resolver provider.
 */
using Unity.Licensing.Client.Analytics;
using Unity.Licensing.Client.Analytics.AnalyticEvents;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.Client.Services.Replication;
using Unity.Licensing.EntitlementResolver.License;
using Unity.Licensing.EntitlementResolver.License.Xml.Schema;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Client.CommandExecutors;

/// <summary>
/// Each action method returns a Result carrying an ExitCode, and writes a message to the output
/// before returning a failed Result.
/// </summary>
internal class LicensingCommandExecutor : IExecutor
{
    /// <summary>
    /// Parsed command-line options, read by RunAsync through GetAction to choose the single action
    /// to run.
    /// </summary>
    private readonly Options m_Options;
    /// <summary>
    /// Destination for every user-facing message, including error text returned by the services.
    /// </summary>
    private readonly TextWriter m_Output;
    /// <summary>
    /// Only LicensingServiceBaseUrl.Host is read, and only to build progress messages.
    /// </summary>
    private readonly LicensingServiceConfiguration m_LicensingConfig;
    private readonly IFloatingLicensingService m_FloatingLicensingService;
    private readonly IReplicationService m_ReplicationService;
    /// <summary>
    /// Opens the transaction around replication and supplies entitlement group details afterwards.
    /// </summary>
    private readonly IEntitlementResolverProvider m_ResolverProvider;

    /// <summary>
    /// Stores the dependencies as given, with no null checks; nothing is contacted until RunAsync.
    /// </summary>
    public LicensingCommandExecutor(Options opts, TextWriter consoleOut, LicensingServiceConfiguration licensingConfig,
        IFloatingLicensingService floatingLicensingService, IReplicationService replicationService,
        IEntitlementResolverProvider resolverProvider)
    {
        m_Options = opts;
        m_Output = consoleOut;
        m_LicensingConfig = licensingConfig;
        m_FloatingLicensingService = floatingLicensingService;
        m_ReplicationService = replicationService;
        m_ResolverProvider = resolverProvider;
    }

    public async Task<ExitCode> RunAsync()
    {
        // The null-forgiving operator relies on TryInitialize setting error whenever it returns
        // false.
        if (!m_FloatingLicensingService.TryInitialize(out var error))
        {
            await m_Output.WriteLineAsync(error!).ConfigureAwait(false);
            return ExitCode.FloatingServiceInitializationFailed;
        }

        // Replication is initialized even for actions that never replicate, such as RenewLease or
        // ReturnBorrow, so a failure here aborts every command.
        if (!m_ReplicationService.TryInitialize(out error))
        {
            await m_Output.WriteLineAsync(error!).ConfigureAwait(false);
            return ExitCode.ReplicationServiceInitializationFailed;
        }

        // GetAction yields a null pair when no recognized option is set.
        var (actionInfo, action) = GetAction(m_Options);

        // Every branch of GetAction sets both values, so this only matches the fallback. The
        // command then ends with InvalidArguments, without printing anything and without opening
        // an analytics span.
        if (actionInfo == null && action == null)
        {
            return ExitCode.InvalidArguments;
        }

        // The span is disposed when RunAsync returns, after the exit code, success flag and reason
        // have been set on it.
        using var clientCliCommandSpan = LicensingClientAnalytics.ClientCliCommandSpan(actionInfo);
        var result = await action.Invoke();

        // Value is read on failures too, so the exit code given to Result.Fail is both recorded
        // here and returned as the process result.
        clientCliCommandSpan.SetExitCode((int)result.Value);
        clientCliCommandSpan.SetIsSuccess(result.Success);
        clientCliCommandSpan.SetReason(result.Error);

        return result.Value;
    }

    /// <summary>
    /// The first matching option wins. For example, with both AcquireLicense and RenewLease set,
    /// only the acquire runs. The string is the label passed to the analytics span, and the lambdas
    /// read option values only when invoked.
    /// </summary>
    private (string? Action, Func<Task<Result<ExitCode>>> Fn) GetAction(Options options)
    {
        if (options.AcquireLicense)
        {
            return ("AcquireLicense", AcquireLicense);
        }
        if (options.BorrowLicense != null)
        {
            // BorrowLicense is a nullable number, so Value is read only after the null check
            // above.
            return ("BorrowLicense", () => BorrowLicense(options.BorrowLicense.Value));
        }
        if (options.RenewLease != null)
        {
            return ("RenewLease", () => RenewLease(options.RenewLease));
        }
        if (options.ReturnLease != null)
        {
            return ("ReturnLease", () => ReturnLease(options.ReturnLease));
        }
        if (options.ReturnBorrow != null)
        {
            return ("ReturnBorrow", () => ReturnBorrow(options.ReturnBorrow));
        }
        if (options.ShowRemoteEntitlements)
        {
            return ("ShowRemoteEntitlements", () => ShowRemoteEntitlements(options.AccessToken));
        }
        if (options.ActivateSession)
        {
            return ("ActivateLicenseSession", () => ActivateLicenseSession(options.AccessToken, options.Organization));
        }
        if (options.DestroySession)
        {
            return ("DestroyLicenseSession", () => DestroyLicenseSession(options.AccessToken, options.SessionId));
        }

        return (default, default);
    }

    /// <summary>
    /// Sets the access token on the HTTP client, then copies the entitlements stream to the output
    /// as text, with no trailing newline added.
    /// </summary>
    private async Task<Result<ExitCode>> ShowRemoteEntitlements(string? accessToken)
    {
        var accessTokenResult = m_FloatingLicensingService.SetupHttpClientAccessToken(accessToken);
        if (!accessTokenResult.Success)
        {
            await m_Output.WriteLineAsync("Could not set access token.").ConfigureAwait(false);

            return Result.Fail<ExitCode>("Could not set access token.", ExitCode.AccessTokenInitializationFailed);
        }

        var streamResult = await m_FloatingLicensingService.GetEntitlements().ConfigureAwait(false);
        if (!streamResult.Success)
        {
            await m_Output.WriteLineAsync("Could not get entitlements.").ConfigureAwait(false);

            return Result.Fail<ExitCode>("Could not get entitlements.", ExitCode.GetEntitlementsFailed);
        }

        // Disposing the StreamReader also closes the underlying response stream.
        using var sr = new StreamReader(streamResult.Value);

        var content = await sr.ReadToEndAsync().ConfigureAwait(false);
        await m_Output.WriteAsync(content).ConfigureAwait(false);

        return Result.Ok(ExitCode.Success);
    }

    /// <summary>
    /// Acquires a lease and downloads the matching license file, then looks up the downloaded
    /// license by lease token to report its product and validity.
    /// </summary>
    private async Task<Result<ExitCode>> AcquireLicense()
    {
        await m_Output.WriteLineAsync("Trying to acquire floating license from: " + m_LicensingConfig.LicensingServiceBaseUrl.Host + " ...").ConfigureAwait(false);

        var leaseResult = await m_FloatingLicensingService.AcquireFloatingLease().ConfigureAwait(false);

        if (!leaseResult.Success)
        {

            await m_Output.WriteLineAsync("Could not acquire floating lease.").ConfigureAwait(false);

            return Result.Fail<ExitCode>("Could not acquire floating lease.", ExitCode.AcquireLicenseFailed);
        }

        var lease = leaseResult.Value;
        // Times use the round-trip "O" format, printed once as returned and once converted to
        // local time.
        await m_Output.WriteLineAsync($"License lease state: \"{lease.State}\" with token: \"{lease.LeaseToken}\", next renewal time: \"{lease.ExpirationTime:O}\" (in local time: \"{lease.ExpirationTime.ToLocalTime():O}\")").ConfigureAwait(false);

        // Replication runs inside the transaction, and Execute is called only after a successful
        // download. An early return disposes the transaction without executing it.
        using (var transaction = m_ResolverProvider.BeginTransaction())
        {
            var downloaded = await m_ReplicationService.Replicate().ConfigureAwait(false);
            if (!downloaded)
            {
                await m_Output.WriteLineAsync("Could not download floating license. Please try '--syncEntitlements' later, or contact your administrator if the problem persists.").ConfigureAwait(false);
                return Result.Fail<ExitCode>("Could not download floating license.", ExitCode.SyncEntitlementsFailed);
            }
            var result = transaction.Execute();
            if (!result.Success)
            {
                // A resolve failure still ends with Success, but the method returns before the
                // license lookup, so this warning is the only report of the license.
                await m_Output.WriteLineAsync("WARNING: There was a problem while resolving entitlements: " + result.Error);
                return Result.Ok(ExitCode.Success);
            }
        }

        // Relies on replication having produced a group whose LeaseToken equals the new lease's
        // token; First throws InvalidOperationException if none matches.
        var license = m_ResolverProvider.GetAllEntitlementGroupsDetails().OfType<UnityLicenseEntitlementGroup>().First(license => license.LeaseToken == lease.LeaseToken);

        // ValidTo is nullable, and the Value access assumes the downloaded license has an end
        // date.
        await m_Output.WriteLineAsync($"License ({license.ProductName}) expires at \"{license.ValidTo:O}\" (in local time: \"{license.ValidTo!.Value.ToLocalTime():O}\")");
        await m_Output.WriteLineAsync($"IMPORTANT UPDATE: License file is downloaded automatically as a part of this flow. --syncEntitlements is not required anymore."); 

        return Result.Ok(ExitCode.Success);
    }

    /// <summary>
    /// Borrow floating license to machine
    /// </summary>
    /// <param name="days">Number of days to borrow license</param>
    private async Task<Result<ExitCode>> BorrowLicense(int days)
    {
        // Zero and negative day counts are rejected before any request is made to the service.
        if (days <= 0)
        {
            await m_Output.WriteLineAsync("Usage: please specify a positive value for the number of days");
            return Result.Fail<ExitCode>("Number of days is <= 0", ExitCode.InvalidArguments);
        }

        await m_Output.WriteLineAsync("Verifying if license borrow is supported by " + m_LicensingConfig.LicensingServiceBaseUrl.Host + " ...").ConfigureAwait(false);

        // The service is asked whether borrowing is supported before a borrow lease is requested.
        var borrowResult = await m_FloatingLicensingService.IsBorrowSupported();
        if (!borrowResult.Success)
        {
            await m_Output.WriteLineAsync(borrowResult.Error!).ConfigureAwait(false);
            await m_Output.WriteLineAsync("Please contact your administrator for more details.").ConfigureAwait(false);

            var exitCode = ExitCode.UnknownError;
            // The exit code is chosen by exact match on the error text. "License borrow is not
            // allowed." maps to LicenseBorrowNotAllowed, and any other wording maps to
            // UnknownError.
            switch (borrowResult.Error)
            {
                case "License borrow is not allowed.":
                    exitCode = ExitCode.LicenseBorrowNotAllowed;
                    break;
                case "License borrow is not supported.":
                    exitCode = ExitCode.LicenseBorrowNotSupported;
                    break;
                default:
                    break;
            }

            return Result.Fail<ExitCode>(borrowResult.Error!, exitCode);
        }


        // Unlike AcquireLicense, the transaction is opened before the lease request, so the lease,
        // the download and the resolve all happen inside it.
        using (var transaction = m_ResolverProvider.BeginTransaction())
        {
            await m_Output.WriteLineAsync("Trying to borrow license from " + m_LicensingConfig.LicensingServiceBaseUrl.Host + " ...").ConfigureAwait(false);

            var leaseResult = await m_FloatingLicensingService.AcquireBorrowLease(days).ConfigureAwait(false);

            if (!leaseResult.Success)
            {
                await m_Output.WriteLineAsync("License borrow failed.").ConfigureAwait(false);
                await m_Output.WriteLineAsync("Details: " + leaseResult.Error!).ConfigureAwait(false);

                return Result.Fail<ExitCode>("License borrow failed.", ExitCode.LicenseBorrowFailed);
            }

            var lease = leaseResult.Value;
            await m_Output.WriteLineAsync(
                $"License lease state \"{lease.State}\" with token \"{lease.LeaseToken}\" expires at \"{lease.ExpirationTime:O}\" (in local time \"{lease.ExpirationTime.ToLocalTime():O}\")").ConfigureAwait(false);

            // The download runs only after the borrow lease was granted. A failed download returns
            // SyncEntitlementsFailed even though the lease already exists on the server.
            var downloaded = await m_ReplicationService.Replicate().ConfigureAwait(false);
            if (!downloaded)
            {
                await m_Output.WriteLineAsync("Could not download borrowed license. Please try '--syncEntitlements' later, or contact your administrator if the problem persists.").ConfigureAwait(false);
                return Result.Fail<ExitCode>("Could not download borrowed license.", ExitCode.SyncEntitlementsFailed);
            }
            // A resolve failure skips the floating-file cleanup below but still reports Success.
            var result = transaction.Execute();
            if (!result.Success)
            {
                await m_Output.WriteLineAsync("WARNING: Failed to check for leftover floating license files. There was a problem while resolving entitlements: " + result.Error);
                return Result.Ok(ExitCode.Success);
            }

        }
        // Collects the paths of every entitlement group of type Floating, so that floating license
        // files left over after the borrow are removed. The query is deferred and runs while the
        // loop enumerates it.
        var floatingLicenses = m_ResolverProvider.GetAllEntitlementGroupsDetails().OfType<UnityLicenseEntitlementGroup>().Where(license => license.LicenseType == LicenseType.Floating).Select(license => license.Path);

        foreach (var file in floatingLicenses)
        {
            // A failed deletion is reported and skipped, so one bad file neither stops the others
            // nor changes the Success result.
            try { File.Delete(file); }
            catch (Exception ex)
            {
                await m_Output.WriteLineAsync("WARNING: Failed to remove license file: " + file).ConfigureAwait(false);
                await m_Output.WriteLineAsync("Exception: " + ex.Message).ConfigureAwait(false);
            }
        }

        return Result.Ok(ExitCode.Success);
    }

    /// <summary>
    /// Checks the organization before setting the access token, so a missing organization fails
    /// with OrgIdMissing without touching the HTTP client.
    /// </summary>
    private async Task<Result<ExitCode>> ActivateLicenseSession(string? accessToken, string? orgId)
    {
        if (string.IsNullOrWhiteSpace(orgId))
        {
            await m_Output.WriteLineAsync("Usage: missing organization argument").ConfigureAwait(false);
            return Result.Fail<ExitCode>("missing organization argument", ExitCode.OrgIdMissing);
        }

        var accessTokenResult = m_FloatingLicensingService.SetupHttpClientAccessToken(accessToken);
        if (!accessTokenResult.Success)
        {
            await m_Output.WriteLineAsync("Could not set access token.").ConfigureAwait(false);

            return Result.Fail<ExitCode>("Could not set access token.", ExitCode.AccessTokenInitializationFailed);
        }

        await m_Output.WriteLineAsync($"Activating licensing session for org {orgId}").ConfigureAwait(false);
        // The session id is generated locally and printed after the server response, so it can be
        // supplied later when destroying the session.
        var sessionId = m_FloatingLicensingService.GenerateSessionId();
        var streamResult = await m_FloatingLicensingService.ActivateLicenseSession(orgId, sessionId.ToString()).ConfigureAwait(false);
        if (!streamResult.Success)
        {
            await m_Output.WriteLineAsync("Could not activate license session.").ConfigureAwait(false);
            return Result.Fail<ExitCode>("Could not activate license session.", ExitCode.ActivateSessionFailed);
        }

        using var sr = new StreamReader(streamResult.Value);
        // The server response body is printed verbatim, followed by a newline.
        await m_Output.WriteLineAsync(await sr.ReadToEndAsync().ConfigureAwait(false)).ConfigureAwait(false);
        await m_Output.WriteLineAsync($"Session id: {sessionId}").ConfigureAwait(false);

        return Result.Ok(ExitCode.Success);
    }

    private async Task<Result<ExitCode>> DestroyLicenseSession(string? accessToken, string? sessionId)
    {
        // Empty or whitespace-only ids are rejected before any request. This case uses
        // InvalidArguments, whereas a missing organization uses OrgIdMissing.
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            await m_Output.WriteLineAsync("Usage: missing sessionId argument.").ConfigureAwait(false);
            return Result.Fail<ExitCode>("missing sessionId argument", ExitCode.InvalidArguments);
        }

        var accessTokenResult = m_FloatingLicensingService.SetupHttpClientAccessToken(accessToken);
        if (!accessTokenResult.Success)
        {
            await m_Output.WriteLineAsync("Could not set access token.").ConfigureAwait(false);

            return Result.Fail<ExitCode>("Could not set access token.", ExitCode.AccessTokenInitializationFailed);
        }

        await m_Output.WriteLineAsync($"Destroying license session {sessionId}.");
        var result = await m_FloatingLicensingService.DestroyLicenseSession(sessionId).ConfigureAwait(false);
        if (!result.Success)
        {
            // The service's error text is printed, while the returned Result carries a fixed
            // message.
            await m_Output.WriteLineAsync(result.Error!).ConfigureAwait(false);
            return Result.Fail<ExitCode>("Could not destroy license session.", ExitCode.DestroySessionFailed);
        }

        await m_Output.WriteLineAsync($"Session {sessionId} successfully destroyed.").ConfigureAwait(false);

        return Result.Ok(ExitCode.Success);
    }

    /// <summary>
    /// GetAction calls this only when the RenewLease option is non-null, which the null-forgiving
    /// operator below relies on.
    /// </summary>
    private async Task<Result<ExitCode>> RenewLease(string? leaseToken)
    {
        await m_Output.WriteLineAsync($"Trying to renew floating license lease ({leaseToken}) from: {m_LicensingConfig.LicensingServiceBaseUrl.Host} ...").ConfigureAwait(false);

        var leaseResult = await m_FloatingLicensingService.RenewFloatingLease(leaseToken!).ConfigureAwait(false);
        if (!leaseResult.Success)
        {
            await m_Output.WriteLineAsync("Could not renew floating lease.").ConfigureAwait(false);

            return Result.Fail<ExitCode>("Could not renew floating lease.", ExitCode.RenewLeaseFailed);
        }

        var lease = leaseResult.Value;
        // Unlike AcquireLicense, renewal downloads no license file and only reports the updated
        // lease state and expiry.
        await m_Output.WriteLineAsync($"License lease state: \"{lease.State}\" with token: \"{lease.LeaseToken}\" expires at: \"{lease.ExpirationTime:O}\" (in local time: \"{lease.ExpirationTime.ToLocalTime():O}\")").ConfigureAwait(false);

        return Result.Ok(ExitCode.Success);
    }

    private async Task<Result<ExitCode>> ReturnLease(string? leaseToken)
    {
        await m_Output.WriteLineAsync($"Trying to return floating license lease ({leaseToken}) to: {m_LicensingConfig.LicensingServiceBaseUrl.Host} ...").ConfigureAwait(false);

        // The lease is released on the server first, so the local file is removed only after a
        // successful release.
        var releaseResult = await m_FloatingLicensingService.ReleaseFloatingLease(leaseToken!).ConfigureAwait(false);
        if (!releaseResult.Success)
        {
            await m_Output.WriteLineAsync("Could not return floating lease.").ConfigureAwait(false);

            return Result.Fail<ExitCode>("Could not return floating lease.", ExitCode.ReturnLeaseFailed);
        }

        // The file path is derived from the lease token. A deletion failure is printed but the
        // return still reports success.
        var licenseFileToRemove = LicensingClientPaths.BuildFloatingLicenseFilePath(leaseToken);
        try { File.Delete(licenseFileToRemove); }
        catch (Exception ex)
        {
            await m_Output.WriteLineAsync("Failed to remove license file: " + licenseFileToRemove).ConfigureAwait(false);
            await m_Output.WriteLineAsync("Exception: " + ex.Message).ConfigureAwait(false);
        }

        await m_Output.WriteLineAsync("License lease returned successfully");

        return Result.Ok(ExitCode.Success);
    }

    /// <summary>
    /// Releases a borrow lease on the server without deleting any local file. A failure reuses the
    /// ReturnLeaseFailed exit code.
    /// </summary>
    private async Task<Result<ExitCode>> ReturnBorrow(string? leaseToken)
    {
        await m_Output.WriteLineAsync($"Trying to return borrow license lease ({leaseToken}) to: {m_LicensingConfig.LicensingServiceBaseUrl.Host} ...").ConfigureAwait(false);

        var result = await m_FloatingLicensingService.ReleaseBorrowLease(leaseToken!).ConfigureAwait(false);
        if (!result.Success)
        {
            await m_Output.WriteLineAsync(result.Error!).ConfigureAwait(false);
            return Result.Fail<ExitCode>("Failed to return borrow license.", ExitCode.ReturnLeaseFailed);
        }

        await m_Output.WriteLineAsync("License lease returned successfully").ConfigureAwait(false);

        return Result.Ok(ExitCode.Success);
    }
}
