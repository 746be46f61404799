namespace Unity.Licensing.Client.Services.Helpers
{
    /// <summary>
    /// The operation that asked for a resolver update.
    /// </summary>
    public enum UpdateResolverSource
    {
        Unknown,
        UpdateLicenseOperation,
        ReturnLicenseOperation,
    }
}
