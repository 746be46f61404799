/*
 * Talks to the floating licensing server over HTTP: floating and borrow leases, license session
 * activation, entitlement download and a borrow support check. Public calls build a route,
 * optionally add the toolset query parameter, and send the client context as the JSON body through
 * SendAsync. SendAsync turns transport failures and non-success status codes into failed results
 * that carry a code. The helpers above it either read a lease from the answer, hand back its
 * content stream, or discard it. The bearer token and base address are set on the injected
 * HttpClient and apply to all later requests.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Unity.Licensing.Client.Communication;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Server.Shared;
using Unity.Licensing.Server.Shared.Contracts;

namespace Unity.Licensing.Client.Services.Licensing;

/// <inheritdoc cref="IFloatingLicensingService"/>
public class FloatingLicensingService : IFloatingLicensingService
{
    private const string k_BorrowNotAllowedError = "License borrow is not allowed.";
    private const string k_BorrowNotSupportedError = "License borrow is not supported.";
    private const string k_ServerNotHealthyError = "The Licensing Server is not healthy, please try again later. If the problem persists, contact an Administrator.";
    /// <summary>
    /// Status given to a request that never got an answer because HttpClient threw.
    /// </summary>
    private const int k_ServiceUnavailableCode = 503;
    /// <summary>
    /// Status given when the server answered with success but the body held no usable lease.
    /// </summary>
    private const int k_BadGatewayCode = 502;

    private readonly ILogger<FloatingLicensingService> m_Logger;
    private readonly HttpClient m_HttpClient;
    private readonly LicensingServiceConfiguration m_Configuration;
    private readonly IContextProvider m_ContextProvider;

    public FloatingLicensingService(ILogger<FloatingLicensingService> logger, HttpClient httpClient, LicensingServiceConfiguration configuration, IContextProvider contextProvider)
    {
        m_Logger = logger;
        m_HttpClient = httpClient;
        m_Configuration = configuration;
        m_ContextProvider = contextProvider;
    }

    /// <inheritdoc cref="IFloatingLicensingService.TryInitialize"/>
    public bool TryInitialize(out string errorMessage)
    {
        var baseUrl = m_Configuration.LicensingServiceBaseUrl;
        if (baseUrl == null)
        {
            errorMessage = LicensingServiceConfiguration.InvalidErrorMessage;
            return false;
        }

        // HttpClient refuses property changes after its first request, so the address is only
        // assigned when it differs. Calling TryInitialize again with the same URL therefore does
        // not throw.
        if (m_HttpClient.BaseAddress != baseUrl)
        {
            m_HttpClient.BaseAddress = baseUrl;
        }

        errorMessage = null;
        return true;
    }

    /// <inheritdoc cref="IFloatingLicensingService.AcquireFloatingLease"/>
    public async Task<Result<LicenseLease>> AcquireFloatingLease()
    {
        return await SendLeaseRequestAsync(HttpMethod.Post, WithToolset(Routes.License.Floating));
    }

    /// <inheritdoc cref="IFloatingLicensingService.AcquireBorrowLease"/>
    public Task<ResultWithCode<LicenseLease>> AcquireBorrowLease(int days)
    {
        // The route already has a query string, so WithToolset joins the toolset with "&". For
        // example, days 3 and toolset "a b" end in "=3&" followed by the toolset parameter set to
        // "a%20b".
        return SendLeaseRequestAsync(HttpMethod.Post, WithToolset($"{Routes.License.Borrow}?{Routes.License.QueryParams.ValidForDays}={days}"));
    }

    /// <inheritdoc cref="IFloatingLicensingService.RenewFloatingLease"/>
    public async Task<Result<LicenseLease>> RenewFloatingLease(string token)
    {
        return await SendLeaseRequestAsync(HttpMethod.Put, WithToolset(LeaseRoute(Routes.License.FloatingLease, token)));
    }

    /// <inheritdoc cref="IFloatingLicensingService.ReleaseFloatingLease"/>
    public Task<Result> ReleaseFloatingLease(string token)
    {
        // Releases carry the client context but no toolset parameter.
        return SendWithoutAnswerAsync(HttpMethod.Delete, LeaseRoute(Routes.License.FloatingLease, token), BuildClientContext());
    }

    /// <inheritdoc cref="IFloatingLicensingService.ReleaseBorrowLease"/>
    public Task<Result> ReleaseBorrowLease(string token)
    {
        return SendWithoutAnswerAsync(HttpMethod.Delete, LeaseRoute(Routes.License.BorrowLease, token), BuildClientContext());
    }

    /// <inheritdoc cref="IFloatingLicensingService.IsBorrowSupported"/>
    public async Task<Result> IsBorrowSupported()
    {
        // The check sends no body; the answer is used only for its status and is disposed at once.
        var result = await SendAsync(HttpMethod.Get, WithToolset(Routes.License.Borrow), null);
        result.Value?.Dispose();
        if (result.Success)
        {
            return Result.Ok();
        }

        m_Logger.LogWarning("License borrow support check failed: {Error}", result.Error);
        // Arms are tried in order, so 501 maps to "not supported" before the >= 500 arm. That arm
        // also catches the 503 used for unreachable servers, and codes such as 400 or 401 keep the
        // original error text.
        return result.Code switch
        {
            403 => Result.Fail(k_BorrowNotAllowedError),
            404 or 405 or 501 => Result.Fail(k_BorrowNotSupportedError),
            >= 500 => Result.Fail(k_ServerNotHealthyError),
            _ => Result.Fail(result.Error),
        };
    }

    /// <inheritdoc cref="IFloatingLicensingService.ActivateLicenseSession"/>
    public Task<Result<Stream>> ActivateLicenseSession(string orgId, string sessionId)
    {
        var clientContext = BuildClientContext();
        // The organization and license session ids are added to the entitlement context sent in
        // the body, overwriting any values already under those keys.
        clientContext.EntitlementContext[PipeContext.OrganizationKeyName] = orgId;
        clientContext.EntitlementContext[PipeContext.LicenseSessionIdKeyName] = sessionId;

        return SendForStreamAsync(HttpMethod.Post, Routes.Activation.Session, clientContext);
    }

    /// <inheritdoc cref="IFloatingLicensingService.DestroyLicenseSession"/>
    public Task<Result> DestroyLicenseSession(string sessionId)
    {
        var clientContext = BuildClientContext();
        clientContext.EntitlementContext[PipeContext.LicenseSessionIdKeyName] = sessionId;

        return SendWithoutAnswerAsync(HttpMethod.Delete, Routes.Activation.Session, clientContext);
    }

    /// <inheritdoc cref="IFloatingLicensingService.GetEntitlements"/>
    public Task<Result<Stream>> GetEntitlements()
    {
        return SendForStreamAsync(HttpMethod.Post, Routes.Activation.License, BuildClientContext());
    }

    /// <inheritdoc cref="IFloatingLicensingService.SetupHttpClientAccessToken"/>
    public Result SetupHttpClientAccessToken(string accessToken = null)
    {
        // A blank token fails without touching the headers, so any token set earlier stays in use.
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return Result.Fail("No access token was given.");
        }

        // As a default header of this HttpClient, the token goes with every later request,
        // including lease calls.
        m_HttpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return Result.Ok();
    }

    /// <inheritdoc cref="IFloatingLicensingService.GenerateSessionId"/>
    public Guid GenerateSessionId()
    {
        return Guid.NewGuid();
    }

    /// <summary>
    /// The client context sent with every request, built as the replication service builds it.
    /// </summary>
    private ClientContext BuildClientContext()
    {
        var context = m_ContextProvider.GetContextForFloatingLicense();

        // When the context holds "Legacy.MachineBinding5" with a null value, the machine
        // identifier key switches to "Legacy.MachineBinding1". The change is written into the
        // configuration, so later requests keep it even after that value appears.
        if (m_ContextProvider.TryGetValue("Legacy.MachineBinding5", out var machineBinding5DeprecatedValue)
            && machineBinding5DeprecatedValue is null)
        {
            m_Configuration.ClientContextConfiguration.MachineIdentifierKey = "Legacy.MachineBinding1";
        }

        return new ClientContext(
            m_Configuration.ClientContextConfiguration.UserIdentifierKey,
            m_Configuration.ClientContextConfiguration.MachineIdentifierKey,
            context);
    }

    private string WithToolset(string route)
    {
        var toolset = m_Configuration.Toolset;
        // A null or empty toolset leaves the route unchanged.
        if (string.IsNullOrEmpty(toolset))
        {
            return route;
        }

        var separator = route.Contains('?') ? "&" : "?";
        return $"{route}{separator}{Routes.License.QueryParams.ToolSet}={Uri.EscapeDataString(toolset)}";
    }

    private static string LeaseRoute(string route, string token)
    {
        // A null token is substituted as an empty string, and the token is escaped before being
        // placed into the route.
        return Routes.ResolveRoute(route, Routes.License.Params.LeaseToken, Uri.EscapeDataString(token ?? string.Empty));
    }

    private async Task<ResultWithCode<LicenseLease>> SendLeaseRequestAsync(HttpMethod method, string route)
    {
        var result = await SendAsync(method, route, BuildClientContext());
        if (!result.Success)
        {
            // The failure keeps the status code from SendAsync, for example 503 when the server
            // could not be reached.
            return Result.Fail<LicenseLease>(result.Code, result.Error);
        }

        using var response = result.Value;
        LicenseLease lease;
        try
        {
            // A JSON error leaves a null lease, which, like a lease without a token, is reported
            // as 502 instead of throwing.
            lease = await response.Content.ReadAsAsync<LicenseLease>();
        }
        catch (JsonException e)
        {
            m_Logger.LogError(e, "Unable to read the license lease answered by {Route}", route);
            lease = null;
        }

        return lease?.LeaseToken is null
            ? Result.Fail<LicenseLease>(k_BadGatewayCode, $"No valid license lease in the answer of {route}")
            : Result.Ok(lease, result.Code);
    }

    private async Task<Result<Stream>> SendForStreamAsync(HttpMethod method, string route, ClientContext clientContext)
    {
        var result = await SendAsync(method, route, clientContext);
        if (!result.Success)
        {
            // This failure drops the status code. On success the response is not disposed here,
            // because the returned stream is its content.
            return Result.Fail<Stream>(result.Error);
        }

        return Result.Ok(await result.Value.Content.ReadAsStreamAsync());
    }

    private async Task<Result> SendWithoutAnswerAsync(HttpMethod method, string route, ClientContext clientContext)
    {
        var result = await SendAsync(method, route, clientContext);
        result.Value?.Dispose();

        return result.Success ? Result.Ok() : Result.Fail(result.Error);
    }

    /// <summary>
    /// Sends a request to the licensing server. A non-success answer is a failed result carrying the status code
    /// and the problem details of the answer; the response of a success must be disposed by the caller.
    /// </summary>
    private async Task<ResultWithCode<HttpResponseMessage>> SendAsync(HttpMethod method, string route, ClientContext clientContext)
    {
        // Disposing the request after the send also disposes its JSON content.
        using var request = new HttpRequestMessage(method, route);
        if (clientContext != null)
        {
            // A null context sends no body, as the borrow support check does.
            request.Content = clientContext.CreateJsonRequestContent();
        }

        HttpResponseMessage response;
        try
        {
            response = await m_HttpClient.SendAsync(request);
        }
        catch (Exception e)
        {
            m_Logger.LogError(e, "Exception caught while sending {Method} {Route} to the licensing server", method, route);
            // Any exception from the send, such as a DNS failure, a timeout or a cancellation, is
            // reported with 503.
            return Result.Fail<HttpResponseMessage>(k_ServiceUnavailableCode, $"Unable to reach the licensing server ({method} {route}): {e.Message}");
        }

        if (response.IsSuccessStatusCode)
        {
            return Result.Ok(response, (int)response.StatusCode);
        }

        using (response)
        {
            string details;
            try
            {
                // The problem details text is preferred; a null result or unreadable JSON falls
                // back to the reason phrase.
                details = (await response.Content.ReadAsAsync<ProblemDetails>())?.ToString() ?? response.ReasonPhrase;
            }
            catch (JsonException)
            {
                details = response.ReasonPhrase;
            }

            // Example: a 404 without problem details gives "[404 Not Found] GET route: Not Found".
            return Result.Fail<HttpResponseMessage>((int)response.StatusCode, $"[{(int)response.StatusCode} {response.ReasonPhrase}] {method} {route}: {details}");
        }
    }
}
