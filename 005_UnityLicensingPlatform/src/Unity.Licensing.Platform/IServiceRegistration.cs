namespace Unity.Licensing.Platform
{
    /// <summary>
    /// Registers the licensing server as a system service.
    /// </summary>
    public interface IServiceRegistration
    {
        /// <returns>A report of the registration steps.</returns>
        string Register(string serviceName, string serviceDescription, string serverExecutablePath);
    }
}
