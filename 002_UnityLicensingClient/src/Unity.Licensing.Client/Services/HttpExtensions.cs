using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Unity.Licensing.Client.Services
{
    /// <summary>
    /// Licensing specific helpers
    /// </summary>
    public static class HttpExtensions
    {
        /// <summary>
        /// Only this media type and the problem+json one below are ever deserialized by
        /// ReadAsAsync.
        /// </summary>
        const string k_ApplicationJsonContentType = "application/json";

        /// <summary>
        /// Problem details response from the legacy licensing server.
        /// </summary>
        const string k_ApplicationProblemJsonContentType = "application/problem+json";

        /// <summary>
        /// Extension helper to create string content from a request using the licensing specific configuration.
        /// </summary>
        /// <typeparam name="TRequest">The request type to serialize</typeparam>
        /// <param name="request">The request value</param>
        /// <returns>The properly configured http request content.</returns>
        public static HttpContent CreateJsonRequestContent<TRequest>(this TRequest request)
        {
            // Null members are left out of the JSON body because of k_JsonSettings, and the body
            // is sent as UTF-8.
            return new StringContent(JsonConvert.SerializeObject(request, k_JsonSettings), Encoding.UTF8, k_ApplicationJsonContentType);
        }

        static readonly JsonSerializerSettings k_JsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        /// <summary>
        /// Lookups use the default string comparer, so a media type must match these values with
        /// the same letter case.
        /// </summary>
        private static readonly HashSet<string> k_SupportedTypes = new()
        {
            k_ApplicationJsonContentType,
            k_ApplicationProblemJsonContentType
        };

        /// <summary>
        /// Extension method to deserialized http response content using the licensing service client common deserialization behavior/settings.
        /// </summary>
        /// <param name="content">The content to read from as JSON</param>
        /// <typeparam name="TResponse">The type of content to deserialize</typeparam>
        /// <returns>The deserialized instance of the content.</returns>
        public static async Task<TResponse> ReadAsAsync<TResponse>(this HttpContent content) where TResponse : class
        {
            // A null content, a missing Content-Type header or any other media type (for example
            // text/html) yields null instead of an exception, so callers must handle a null
            // result.
            var mediaType = content?.Headers.ContentType?.MediaType;
            if (content is null || mediaType is null || !k_SupportedTypes.Contains(mediaType))
            {
                return default;
            }

            // Problem details bodies are parsed into TResponse with the same settings as regular
            // bodies.
            return JsonConvert.DeserializeObject<TResponse>(await content.ReadAsStringAsync(), k_JsonSettings);
        }
    }
}
