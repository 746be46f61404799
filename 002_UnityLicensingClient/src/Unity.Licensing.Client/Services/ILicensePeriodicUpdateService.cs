namespace Unity.Licensing.Client.Services;

/// <summary>
/// Updates the entitlement license file periodically while the server runs.
/// </summary>
public interface ILicensePeriodicUpdateService : IDisposable
{
    void StartLicenseWatch();
}
