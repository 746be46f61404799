/*
 * Fetches a JSON configuration object for one environment over HTTP and keeps a copy of it in a
 * per-environment file on disk. LoadRemoteConfigurationAsync tries the download first. On success
 * it writes the result to the cache file. On failure it reads the last cached copy instead.
 * Download, parse and file errors are logged as warnings and turned into a failed or null result
 * rather than rethrown.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Platform.FileSystem;

namespace Unity.Licensing.Client.Configuration
{
    /// <inheritdoc cref="IConfigurationLoader" />
    public class ClientConfigurationLoader : IConfigurationLoader
    {
        private readonly ILogger<ClientConfigurationLoader> m_Logger;
        private HttpClient m_HttpClient;

        public ClientConfigurationLoader(ILogger<ClientConfigurationLoader> logger, HttpClient httpClient)
        {
            m_HttpClient = httpClient;
            m_Logger = logger;
        }

        /// <summary>
        /// Returns null when the download fails and no readable cached object exists for the
        /// environment.
        /// </summary>
        public async Task<JObject> LoadRemoteConfigurationAsync(Uri serviceConfigUri, string currentEnvironment, CancellationToken cancellationToken)
        {
            var (success, remoteConfig) = await TryDownloadRemoteConfigurationAsync(serviceConfigUri, currentEnvironment, cancellationToken);
            if (success)
            {
                // A failed cache write is only logged, so the freshly downloaded object is still
                // returned.
                CacheRemoteConfiguration(remoteConfig, currentEnvironment);
            }
            else
            {
                remoteConfig = TryLoadCachedRemoteConfiguration(currentEnvironment);
            }

            return remoteConfig;
        }

        public async Task<(bool, JObject)> TryDownloadRemoteConfigurationAsync(Uri serviceConfigBaseUri, string currentEnvironment, CancellationToken cancellationToken)
        {
            var serviceConfigUri = new Uri(serviceConfigBaseUri, $"{Uri.UnescapeDataString(serviceConfigBaseUri.AbsolutePath).TrimEnd('/')}/{currentEnvironment}");
            // The address above is built outside this try, so an invalid environment or base path
            // surfaces to the caller.
            try
            {
                var result = await GetStringContentAsync(serviceConfigUri, cancellationToken);

                // Non-success status codes and request exceptions, cancellation included, both
                // arrive here as a failed result, because GetStringContentAsync converts them.
                if (!result.Success)
                {
                    m_Logger.LogWarning("Couldn't download remote config from: \"{ServiceConfigUri}\" result is: {Error}", serviceConfigUri, result.Error);
                    return (false, null);
                }

                // A body that is not a single JSON object, such as malformed text or an array,
                // throws a JsonException, which the first catch handles.
                var configuration = JObject.Parse(result.Value);

                m_Logger.LogInformation("Downloaded remote config from: \"{ServiceConfigUri}\"", serviceConfigUri);
                return (true, configuration);
            }
            catch (JsonException jsonEx)
            {
                m_Logger.LogWarning(jsonEx, "Unable to deserialize remote configuration. Exception: {Exception}", jsonEx);
                return (false, null);
            }
            catch (Exception ex)
            {
                m_Logger.LogWarning(ex, "Unable to download configuration from remote source located at: {ServiceConfigUri}. Exception: {Exception}", serviceConfigUri, ex);
            }

            return (false, null);
        }

        /// <summary>
        /// Every outcome becomes a Result, so exceptions from the request or body read never leave
        /// this method.
        /// </summary>
        private async Task<Result<string>> GetStringContentAsync(Uri serviceConfigUri, CancellationToken cancellationToken)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, serviceConfigUri);
            try
            {
                using var response = await m_HttpClient.SendAsync(request, cancellationToken);
                if (response.IsSuccessStatusCode)
                {
                    return Result.Ok(await response.Content.ReadAsStringAsync(cancellationToken));
                }

                // The failure text combines the status code and reason phrase, for example
                // "NotFound, Not Found".
                return Result.Fail<string>($"{response.StatusCode}, {response.ReasonPhrase}");
            }
            catch (Exception e)
            {
                return Result.Fail<string>($"An error as occured while fetching config from {serviceConfigUri}: {e.Message}");
            }
        }

        public void CacheRemoteConfiguration(JObject remoteJsonConfiguration, string currentEnvironment)
        {
            string remoteUnityConfigPath = UnityPaths.GetCachedRemoteServicesConfigurationFilePath(currentEnvironment);

            try
            {
                DirectoryInfo directoryInfo = new FileInfo(remoteUnityConfigPath).Directory;
                if (!directoryInfo.Exists)
                {
                    directoryInfo.Create();
                }

                // FileMode.Create truncates any older cache, and FileShare.Read still lets readers
                // open the file while it is being written.
                using var fileStream = File.Open(remoteUnityConfigPath, FileMode.Create, FileAccess.Write, FileShare.Read);
                using var sw = new StreamWriter(fileStream);
                using var jsonTextWriter = new JsonTextWriter(sw) {Formatting = Formatting.Indented};

                remoteJsonConfiguration.WriteTo(jsonTextWriter);
                m_Logger.LogInformation("Unity remote config is updated: \"{CachedRemoteConfigFilePath}\"", remoteUnityConfigPath);
            }
            catch (Exception ex)
            {
                m_Logger.LogWarning(ex, "Unable to cache remote configuration locally. Expected path: {CachedRemoteConfigFilePath}", remoteUnityConfigPath);
            }
        }

        private JObject TryLoadCachedRemoteConfiguration(string currentEnvironment)
        {
            string remoteUnityConfigPath = UnityPaths.GetCachedRemoteServicesConfigurationFilePath(currentEnvironment);
            try
            {
                if (File.Exists(remoteUnityConfigPath))
                {
                    using var fileStream = File.OpenRead(remoteUnityConfigPath);
                    using var streamReader = new StreamReader(fileStream);
                    using var jsonTextReader = new JsonTextReader(streamReader);
                    // A valid JSON file whose root is not an object yields null here through the
                    // as cast.
                    return JToken.ReadFrom(jsonTextReader) as JObject;
                }
            }
            catch (Exception ex)
            {
                m_Logger.LogWarning(ex, "Unable to deserialize cached remote configuration at {CachedRemoteConfigFilePath}", remoteUnityConfigPath);
            }

            return null;
        }
    }
}
