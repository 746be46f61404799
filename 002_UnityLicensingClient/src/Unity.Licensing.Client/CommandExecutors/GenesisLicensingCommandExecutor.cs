/*
 * Runs one licensing command-line command chosen from parsed options and turns its outcome into a
 * process exit code. RunAsync rejects the conflicting activate-all/deactivate-all pair, asks
 * GetAction for a delegate for the first command flag set, runs it inside an analytics span, and
 * records the span's exit code, success flag and reason. Every command except ReturnUlf and
 * GetAccessToken first checks that an access token or a username and password were supplied. Each
 * command then calls the Genesis licensing service and writes readable text to the output writer.
 * Seat activation and deactivation always end by refreshing the entitlement license file, and both
 * results together decide the exit code.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Licensing.Client.Analytics;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.Genesis.Authentication;
using Unity.Licensing.Genesis.Models;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Client.CommandExecutors;

/// <summary>
/// Every field is readonly and set only in the constructor, and RunAsync is the only public entry
/// point.
/// </summary>
internal class GenesisLicensingCommandExecutor : IExecutor
{
    private readonly Options m_Options;
    private readonly TextWriter m_Output;
    private readonly IContextProvider m_ContextProvider;
    private readonly IGenesisLicensingService m_GenesisLicensingService;
    private readonly IEntitlementResolverProvider m_ResolverProvider;
    private readonly IAuthProviderFactory m_AuthProviderFactory;

    public GenesisLicensingCommandExecutor(Options options,
        TextWriter output,
        IContextProvider contextProvider,
        IGenesisLicensingService genesisLicensingService,
        IEntitlementResolverProvider resolverProvider,
        IAuthProviderFactory authProviderFactory)
    {
        m_Options = options;
        m_Output = output;
        m_ContextProvider = contextProvider;
        m_GenesisLicensingService = genesisLicensingService;
        m_ResolverProvider = resolverProvider;
        m_AuthProviderFactory = authProviderFactory;
    }

    public async Task<ExitCode> RunAsync()
    {
        // This check has to come before GetAction, because GetAction tests ActivateAll before
        // DeactivateAll. With both flags set it would otherwise run activate-all and silently
        // ignore the other flag.
        if (m_Options.ActivateAll && m_Options.DeactivateAll)
        {
            await m_Output.WriteLineAsync("--activate-all and --deactivate-all cannot be used together. Use only one.  Use --help for more information.");
            return ExitCode.InvalidArguments;
        }

        try
        {
            var (commandName, action) = GetAction(m_Options);
            // No command flag was set, so this returns InvalidArguments without printing anything
            // and without opening an analytics span.
            if (commandName == null && action == null)
            {
                return ExitCode.InvalidArguments;
            }

            // The using declaration disposes the span when the try block exits. If the action
            // throws, the span is disposed without an exit code, and the catch below returns
            // UnknownError.
            using var span = LicensingClientAnalytics.ClientCliCommandSpan(commandName);
            var result = await action();

            // Failures built with Result.Fail still carry an ExitCode in Value, and
            // ActivationManagement relies on this too. That is why Value is read here whether or
            // not Success is true.
            span.SetExitCode((int)result.Value);
            span.SetIsSuccess(result.Success);
            span.SetReason(result.Error);

            return result.Value;
        }
        catch (Exception e)
        {
            // This also catches exceptions from GetAction and from formatting inside the commands,
            // such as an unparsable seat end date in ShowSeats.
            await m_Output.WriteLineAsync($"An unexpected error occured  while running: {e}");
            return ExitCode.UnknownError;
        }
    }

    /// <summary>
    /// The flags are tested in a fixed order and the first one set wins. For example, with both
    /// UpdateLicense and ShowSeats set, only UpdateLicense runs. The lambdas only capture options,
    /// so no command starts until RunAsync invokes the delegate.
    /// </summary>
    private (string, Func<Task<Result<ExitCode>>>) GetAction(Options options)
    {
        if (options.UpdateLicense)
        {
            return (nameof(Options.UpdateLicense), () => UpdateLicense(options.AccessToken, options.Username, options.Password));
        }

        if (options.ActivateAll)
        {
            return (nameof(Options.ActivateAll), () => ActivateAllSeats(options.AccessToken, options.Username, options.Password, options.IncludePersonal));
        }

        if (options.DeactivateAll)
        {
            return (nameof(Options.DeactivateAll), () => DeactivateAllSeats(options.AccessToken, options.Username, options.Password));
        }

        if (options.ShowSeats)
        {
            return (nameof(Options.ShowSeats), () => ShowSeats(options.Organization, options.AccessToken, options.Username, options.Password));
        }

        if (options.ActivateUlf)
        {
            return (nameof(Options.ActivateUlf), () => ActivateUlf(options.Serial, options.AccessToken, options.Username, options.Password));
        }

        if (options.UpdateUlf)
        {
            return (nameof(Options.UpdateUlf), () => UpdateUlf(options.AccessToken, options.Username, options.Password));
        }

        if (options.ReturnUlf)
        {
            return (nameof(Options.ReturnUlf), () => ReturnUlf());
        }

        if (options.GetAccessToken)
        {
            return (nameof(Options.GetAccessToken), () => GetAccessToken(options.Username, options.Password));
        }

        // Reached when no operation was provided
        return (null, null);
    }

    private async Task<Result<ExitCode>> GetAccessToken(string user, string pass)
    {
        // Unlike the other commands, this one accepts no access token: both username and password
        // must be non-empty.
        if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pass))
        {
            await m_Output.WriteLineAsync("Usage: --username and --password must be specified.");
            return Result.Fail("username or password argument not provided.", ExitCode.InvalidUserInput);
        }

        var authProvider = m_AuthProviderFactory.CreateFromLogin(user, pass);
        var result = await authProvider.GetAuthToken();

        if (!result.Success)
        {
            await m_Output.WriteLineAsync("Failed to get access token.");
            await m_Output.WriteLineAsync("Details: " + result.Error);
            return Result.Fail("Failed to get access token.", ExitCode.UnknownError);
        }

        // On success, the token is the only line written, so the output can be captured directly.
        await m_Output.WriteLineAsync(result.Value.AccessToken);

        return Result.Ok(ExitCode.Success);
    }

    /// <summary>
    /// This overload checks the credentials and then delegates. ActivationManagement calls the
    /// parameterless overload directly because its callers have already checked them.
    /// </summary>
    private async Task<Result<ExitCode>> UpdateLicense(string accessToken, string username, string password)
    {
        if (!ValidateCliAuthentication("update-license", accessToken, username, password))
        {
            return Result.Fail("Cli authentication is invalid", ExitCode.InvalidCredentials);
        }

        return await UpdateLicense();
    }

    private async Task<Result<ExitCode>> UpdateLicense()
    {
        await m_Output.WriteLineAsync("Trying to update entitlement license file ...");

        var updateLicenseResult = await m_GenesisLicensingService.UpdateEntitlementLicenseFile();
        if (updateLicenseResult.Success)
        {
            await m_Output.WriteLineAsync("Successfully updated UnityEntitlementLicense.xml!");
            return Result.Ok(ExitCode.Success);
        }

        // A service code of 404005 gets its own exit code, MachineContextNotRegistered, instead of
        // UpdateLicenseFailed. Its error text is printed without the status line.
        if (updateLicenseResult.Code == 404005)
        {
            await m_Output.WriteLineAsync($"{updateLicenseResult.Error} (UnityEntitlementLicense.xml)");
            return Result.Fail("Some machine context is not registered", ExitCode.MachineContextNotRegistered);
        }

        await m_Output.WriteLineAsync("Failed to update license file.");
        await m_Output.WriteLineAsync($"Status: {updateLicenseResult.Code}");
        await m_Output.WriteLineAsync("Details: " + updateLicenseResult.Error);
        return Result.Fail("Failed to update license file.", ExitCode.UpdateLicenseFailed);
    }

    private async Task<Result<ExitCode>> ShowSeats(string organization, string accessToken, string username, string password)
    {
        if (!ValidateCliAuthentication("show-seats", accessToken, username, password))
        {
            return Result.Fail("Cli authentication is invalid", ExitCode.InvalidCredentials);
        }

        await m_Output.WriteLineAsync("Trying to get all seats ...");

        var request = new GetSeatsRequest
        {
            orgId = organization
        };

        var result = await m_GenesisLicensingService.GetSeats(request);
        var sb = new StringBuilder();

        if (result.Success)
        {
            //If we're about to list seat suggestions then let's first update them with fresh resolution.
            using (var transaction = m_ResolverProvider.BeginTransaction())
            {
                transaction.Execute();
            }

            // Materialised once so that every seat line checks against the same snapshot of group
            // ids.
            var activatedEntitlementIds = m_ResolverProvider.Resolver.GetAllEntitlementGroupIds().ToArray();

            // Seats are grouped by OrganizationId. Every list is created holding one seat, so
            // seatGroup[0] below always exists and supplies the organization header.
            var seatsByOrg = new Dictionary<string, List<Seat>>();
            foreach (var seat in result.Value.Seats)
            {
                if (seatsByOrg.TryGetValue(seat.OrganizationId, out var seats))
                {
                    seats.Add(seat);
                }
                else
                {
                    seatsByOrg.Add(seat.OrganizationId, new List<Seat> { seat });
                }
            }
            
            foreach (var seatGroup in seatsByOrg.Values)
            {
                sb.AppendLine($"{seatGroup[0].OrganizationName} ({seatGroup[0].OrganizationId})");

                foreach (var seat in seatGroup)
                {
                    sb.AppendLine($"\t{seat.SubscriptionName} ({seat.SeatId})");
                    // DateTime.Parse and the "d" short-date format both use the current culture.
                    // An EndDate that cannot be parsed throws FormatException, which RunAsync
                    // turns into UnknownError.
                    sb.AppendLine($"\t\tValid until {DateTime.Parse(seat.EndDate).ToLocalTime():d}");
                    // A seat is reported as activated when its SeatId appears among the resolver's
                    // entitlement group ids.
                    sb.AppendLine($"\t\tActivations: {seat.ActivationsLeft} left " +
                                  $"({(activatedEntitlementIds.Contains(seat.SeatId) ? string.Empty : "not ")}activated on this machine)");
                }

                sb.AppendLine();
            }
        }
        else
        {
            sb.AppendLine("An error occured. Details:");
            sb.AppendLine(result.Error);
        }
        
        // The buffered text is written whether the request succeeded or failed, and the exit code
        // is chosen afterwards.
        await m_Output.WriteLineAsync(sb);

        return result.Success ? Result.Ok(ExitCode.Success) : Result.Fail("Could not show seats.", ExitCode.GetSeatsFailed);
    }

    private async Task<Result<ExitCode>> ActivateAllSeats(string accessToken, string username, string password, bool? includePersonal = null)
    {
        if (!ValidateCliAuthentication("activate-all", accessToken, username, password))
        {
            return Result.Fail("Cli authentication is invalid", ExitCode.InvalidCredentials);
        }

        await m_Output.WriteLineAsync("Trying to activate all seats ...");

        var activation = SeatSelection.AllSeats();
        // IncludePersonal is overridden only when the option was given explicitly. A null value
        // leaves whatever SeatSelection.AllSeats set.
        if (includePersonal != null)
        {
            activation.IncludePersonal = includePersonal;
        }

        return await ActivationManagement(activation, null);
    }

    private async Task<Result<ExitCode>> DeactivateAllSeats(string accessToken, string username, string password)
    {
        if (!ValidateCliAuthentication("deactivate-all", accessToken, username, password))
        {
            return Result.Fail("Cli authentication is invalid", ExitCode.InvalidCredentials);
        }

        await m_Output.WriteLineAsync("Trying to deactivate all seats ...");
        // Passing a null activation makes ActivationManagement label the operation "Deactivation".
        return await ActivationManagement(null, SeatSelection.AllSeats());
    }

    private async Task<Result<ExitCode>> ActivationManagement(SeatSelection activation, SeatSelection deactivation)
    {
        // Both selections travel in one request, together with the current machine context dump
        // from the context provider.
        var request = new ActivationManagementRequest
        {
            Activate = activation,
            Deactivate = deactivation,
            Context = m_ContextProvider.Dump()
        };

        var result = await m_GenesisLicensingService.UpdateActivations(request);
        var sb = new StringBuilder();

        // The ?? operator binds tighter than ?:, so this reads as (activation?.All ?? false). The
        // label is "Activation" only when an activation selection with All set is passed; a null
        // activation gives "Deactivation".
        var operation = activation?.All ?? false ? "Activation" : "Deactivation";
        if (result.Success)
        {
            sb.AppendLine($"{operation} processed successfully.");
            sb.AppendLine();
            // An empty result list is reported as "No seat available." and is still treated as
            // success.
            if (result.Value.Results.Any())
            {
                foreach (var seatResult in result.Value.Results)
                {
                    sb.AppendLine($"Seat ID: {seatResult.SeatId}");
                    sb.AppendLine($"Status: [{seatResult.StatusCode}] {seatResult.Message}");
                    sb.AppendLine();
                }
            }
            else
            {
                sb.AppendLine("No seat available.");
            }
        }
        else
        {
            sb.AppendLine($"An error occured during {operation}. Details:");
            sb.AppendLine(result.Error);
        }

        await m_Output.WriteLineAsync(sb);

        // The license file update runs even when UpdateActivations failed, so the local file is
        // refreshed in either case.
        var updateLicenseResult = await UpdateLicense();
        if (result.Success && updateLicenseResult.Success) return Result.Ok(ExitCode.Success);

        // Suppose the activation call fails but the license update succeeds: the exit code is
        // SeatsUpdateFailed. If the license update fails, its own code wins, for example
        // MachineContextNotRegistered after a 404005, whatever the activation result was.
        return Result.Fail("An error occured.", updateLicenseResult.Value == ExitCode.Success ?  ExitCode.SeatsUpdateFailed : updateLicenseResult.Value);
    }

    private async Task<Result<ExitCode>> ActivateUlf(string serial, string accessToken, string username, string password)
    {
        if (!ValidateCliAuthentication("activate-ulf", accessToken, username, password))
        {
            return Result.Fail("Cli authentication is invalid", ExitCode.InvalidCredentials);
        }

        var result = await m_GenesisLicensingService.ActivateUlfLicense(serial, "2017.2.0");
        if (result.Success)
        {
            // The range [..^4] drops the last four characters, so "ABCD-1234" is shown as
            // "ABCD-XXXX". A non-blank serial shorter than four characters throws
            // ArgumentOutOfRangeException, which RunAsync catches.
            var censoredSerial = string.IsNullOrWhiteSpace(serial)
                ? string.Empty
                : $" with serial {serial[..^4]}XXXX";
            // The username is appended only when it is not null, so a token-only run names no
            // user.
            await m_Output.WriteLineAsync("Successfully activated ULF license" + censoredSerial + (username is null ? string.Empty : " for user " + username));
            return Result.Ok(ExitCode.Success);
        }

        await m_Output.WriteLineAsync($"{"An error occured while trying to activate the ULF license."} {result.Error} ({result.Code})");
        return Result.Fail("An error occured while trying to activate the ULF license.", ExitCode.UlfActivationFailed);
    }

    private async Task<Result<ExitCode>> UpdateUlf(string accessToken, string username, string password)
    {
        if (!ValidateCliAuthentication("update-ulf", accessToken, username, password))
        {
            return Result.Fail("Cli authentication is invalid", ExitCode.InvalidCredentials);
        }

        var result = await m_GenesisLicensingService.UpdateUlfLicense();
        if (result.Success)
        {
            await m_Output.WriteLineAsync("Successfully updated ULF license" + (username is null ? string.Empty : " for user " + username));
            return Result.Ok(ExitCode.Success);
        }

        await m_Output.WriteLineAsync($"{"An error occured while trying to update the ULF license."} {result.Error} ({result.Code})");
        return Result.Fail("An error occured while trying to update the ULF license.", ExitCode.UlfUpdateFailed);
    }

    private async Task<Result<ExitCode>> ReturnUlf()
    {
        // No credentials are taken or checked; the service call runs directly.
        var result = await m_GenesisLicensingService.ReturnUlfLicense();
        if (result.Success)
        {
            await m_Output.WriteLineAsync("Successfully returned ULF license.");
            return Result.Ok(ExitCode.Success);
        }

        await m_Output.WriteLineAsync($"{"An error occured while trying to return the ULF license."} {result.Error} ({result.Code})");
        return Result.Fail("An error occured while trying to return the ULF license.", ExitCode.UlfReturnFailed);
    }

    private bool ValidateCliAuthentication(
        string commandName,
        string accessToken,
        string username,
        string password)
    {
        // This passes when a token is present, or when both username and password are non-empty.
        // For example, an empty token with a username but no password fails, and callers map that
        // to InvalidCredentials. It writes synchronously, unlike the async writes elsewhere.
        if (string.IsNullOrEmpty(accessToken) && (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password)))
        {
            m_Output.WriteLine("Usage: --" + commandName + " should be used with --accessToken or --username and --password");
            return false;
        }

        //if access token is provided we use it for authentication
        //otherwise we will proceed to user/password authentication
        //if those are empty the authentication service will fail
        return true;
    }
}
