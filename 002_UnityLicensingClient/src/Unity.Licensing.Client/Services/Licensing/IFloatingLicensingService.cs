using System;
using System.IO;
using System.Threading.Tasks;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Server.Shared.Contracts;

namespace Unity.Licensing.Client.Services.Licensing;

/// <summary>
/// Client of the Unity Licensing Server: floating and borrow leases and licensing sessions.
/// </summary>
public interface IFloatingLicensingService
{
    /// <summary>
    /// Points the service at the configured Unity Licensing Server.
    /// </summary>
    /// <param name="errorMessage">Why the service can't be used, when it returns <c>false</c></param>
    /// <returns><c>true</c> when a valid licensing server URL is configured</returns>
    bool TryInitialize(out string errorMessage);

    /// <summary>
    /// Acquires (or re-acquires) a floating lease for this machine and user.
    /// </summary>
    Task<Result<LicenseLease>> AcquireFloatingLease();

    /// <summary>
    /// Acquires a borrow lease for the given number of days. The code is the HTTP status of the server answer.
    /// </summary>
    Task<ResultWithCode<LicenseLease>> AcquireBorrowLease(int days);

    /// <summary>
    /// Renews the floating lease with the given token.
    /// </summary>
    Task<Result<LicenseLease>> RenewFloatingLease(string token);

    /// <summary>
    /// Returns the floating lease with the given token to the server.
    /// </summary>
    Task<Result> ReleaseFloatingLease(string token);

    /// <summary>
    /// Returns the borrow lease with the given token to the server.
    /// </summary>
    Task<Result> ReleaseBorrowLease(string token);

    /// <summary>
    /// Checks whether the server supports and allows license borrowing.
    /// </summary>
    Task<Result> IsBorrowSupported();

    /// <summary>
    /// Activates a licensing session of the organization. The value is the server answer.
    /// </summary>
    Task<Result<Stream>> ActivateLicenseSession(string orgId, string sessionId);

    /// <summary>
    /// Destroys the licensing session with the given id.
    /// </summary>
    Task<Result> DestroyLicenseSession(string sessionId);

    /// <summary>
    /// Gets the entitlements license of this context from the server. The value is the server answer.
    /// </summary>
    Task<Result<Stream>> GetEntitlements();

    /// <summary>
    /// Sets the access token sent with the requests that need a signed-in user.
    /// </summary>
    Result SetupHttpClientAccessToken(string accessToken = null);

    /// <summary>
    /// Creates a new licensing session id.
    /// </summary>
    Guid GenerateSessionId();
}
