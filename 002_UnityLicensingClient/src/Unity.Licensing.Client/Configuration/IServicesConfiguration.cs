using System.Collections.Generic;

namespace Unity.Licensing.Client.Configuration
{
    /// <summary>
    /// Read access to the services configuration (local files and the cached remote configuration).
    /// </summary>
    public interface IServicesConfiguration
    {
        bool TryGetConfiguration<T>(string key, out T value);

        T GetConfigurationOrDefault<T>(string key, T defaultValue);

        IEnumerable<KeyValuePair<string, string>> GetConfigs();
    }
}
