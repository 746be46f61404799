/*
 * Declares one asynchronous call that fetches configuration for a named environment as a Json.NET
 * JObject.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Unity.Licensing.Client.Configuration
{
    /// <summary>
    /// Downloads the remote services configuration.
    /// </summary>
    public interface IConfigurationLoader
    {
        /// <summary>
        /// The token is passed through so a caller can cancel a pending fetch.
        /// </summary>
        Task<JObject> LoadRemoteConfigurationAsync(Uri serviceConfigUri, string currentEnvironment, CancellationToken cancellationToken);
    }
}
