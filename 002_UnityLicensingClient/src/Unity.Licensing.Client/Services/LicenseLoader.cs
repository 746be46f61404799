namespace Unity.Licensing.Client.Services;

/// <inheritdoc cref="ILicenseLoader"/>
public class LicenseLoader : ILicenseLoader
{
}
