using System.Net;
using Microsoft.Extensions.Configuration;
using Unity.Licensing.Client.Configuration;

namespace Unity.Licensing.Client.Tests.Client
{
    /// <summary>
    /// Services configuration over in-memory values, read as <see cref="ServicesConfiguration"/> reads its IConfiguration.
    /// </summary>
    internal sealed class InMemoryServicesConfiguration : IServicesConfiguration
    {
        private readonly IConfiguration m_Config;

        public InMemoryServicesConfiguration(params (string Key, string Value)[] values)
        {
            m_Config = new ConfigurationBuilder()
                .AddInMemoryCollection(values.Select(v => new KeyValuePair<string, string>(v.Key, v.Value)))
                .Build();
        }

        public bool TryGetConfiguration<T>(string key, out T value)
        {
            value = m_Config.GetSection(key).Get<T>();
            return value != null;
        }

        public T GetConfigurationOrDefault<T>(string key, T defaultValue) => m_Config.GetValue(key, defaultValue);

        public IEnumerable<KeyValuePair<string, string>> GetConfigs() => m_Config.AsEnumerable();
    }

    /// <summary>
    /// Answers every request with one status code and JSON body, and keeps the requests it saw.
    /// </summary>
    internal sealed class FixedAnswerHandler : HttpMessageHandler
    {
        private readonly HttpStatusCode m_Status;
        private readonly string m_Body;

        public FixedAnswerHandler(HttpStatusCode status, string body)
        {
            m_Status = status;
            m_Body = body;
        }

        public List<HttpRequestMessage> Requests { get; } = new List<HttpRequestMessage>();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add(request);
            var mediaType = (int)m_Status >= 400 ? "application/problem+json" : "application/json";
            return Task.FromResult(new HttpResponseMessage(m_Status)
            {
                Content = new StringContent(m_Body, System.Text.Encoding.UTF8, mediaType),
            });
        }
    }
}
