namespace Unity.Licensing.Client.Services;

/// <summary>
/// Notifies the clients when the offline validity of a license is about to end or has ended.
/// </summary>
public interface ILicenseOfflineValidityEndingPeriodicNotifierService
{
    void Start();
}
