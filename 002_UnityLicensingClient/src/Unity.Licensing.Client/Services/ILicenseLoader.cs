namespace Unity.Licensing.Client.Services;

/// <summary>
/// Loads license files. The server registers it; the resolver provider does the loading.
/// </summary>
public interface ILicenseLoader
{
}
