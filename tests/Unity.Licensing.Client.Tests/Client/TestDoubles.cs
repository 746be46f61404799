/*
 * Test doubles for the client's dependencies: an in-memory IServicesConfiguration, an
 * HttpMessageHandler that gives one fixed answer and records requests, and an
 * IGenesisLicensingService with canned results. Tests combine them to drive real services without
 * files or network.
 */
using System.Net;
using System.Net.Http.Headers;
using Microsoft.Extensions.Configuration;
using Unity.Licensing.Client.Configuration;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Genesis.Models;

namespace Unity.Licensing.Client.Tests.Client
{
    /// <summary>
    /// Services configuration over in-memory values, read as <see cref="ServicesConfiguration"/> reads its IConfiguration.
    /// </summary>
    internal sealed class InMemoryServicesConfiguration : IServicesConfiguration
    {
        private readonly IConfiguration m_Config;

        /// <summary>
        /// Keys passed with a null value are still added, and reading them gives null, which lets a
        /// theory use null for an unset setting.
        /// </summary>
        public InMemoryServicesConfiguration(params (string Key, string Value)[] values)
        {
            m_Config = new ConfigurationBuilder()
                .AddInMemoryCollection(values.Select(v => new KeyValuePair<string, string>(v.Key, v.Value)))
                .Build();
        }

        public bool TryGetConfiguration<T>(string key, out T value)
        {
            // Get<T> binds the section, so a missing key or null value leaves value at default(T).
            value = m_Config.GetSection(key).Get<T>();
            return value != null;
        }

        /// <summary>
        /// GetValue converts the stored string to T and returns defaultValue when the key is
        /// missing.
        /// </summary>
        public T GetConfigurationOrDefault<T>(string key, T defaultValue) => m_Config.GetValue(key, defaultValue);

        public IEnumerable<KeyValuePair<string, string>> GetConfigs() => m_Config.AsEnumerable();
    }

    /// <summary>
    /// Answers every request with one status code and JSON body, and keeps the requests it saw.
    /// </summary>
    internal sealed class FixedAnswerHandler : HttpMessageHandler
    {
        private readonly HttpStatusCode m_Status;
        private readonly byte[] m_Body;

        /// <summary>
        /// Text bodies are encoded as UTF-8.
        /// </summary>
        public FixedAnswerHandler(HttpStatusCode status, string body)
            : this(status, System.Text.Encoding.UTF8.GetBytes(body))
        {
        }

        public FixedAnswerHandler(HttpStatusCode status, byte[] body)
        {
            m_Status = status;
            m_Body = body;
        }

        public List<HttpRequestMessage> Requests { get; } = new List<HttpRequestMessage>();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Requests are kept in sending order so tests can index them.
            Requests.Add(request);
            // Status 400 and above is labelled application/problem+json; lower statuses are
            // labelled application/json.
            var mediaType = (int)m_Status >= 400 ? "application/problem+json" : "application/json";
            // Each response wraps the same byte array, so every request gets an identical body.
            return Task.FromResult(new HttpResponseMessage(m_Status)
            {
                Content = new ByteArrayContent(m_Body) { Headers = { ContentType = new MediaTypeHeaderValue(mediaType) } },
            });
        }
    }

    /// <summary>
    /// Genesis answers where the seat and ULF calls succeed and the entitlement licence update is refused.
    /// </summary>
    internal sealed class LicenseUpdateRefusingGenesisService : IGenesisLicensingService
    {
        /// <summary>
        /// Seat updates succeed with an empty result list and status 200.
        /// </summary>
        public Task<ResultWithCode<ActivationManagementResponse>> UpdateActivations(ActivationManagementRequest request) =>
            Task.FromResult(Result.Ok(new ActivationManagementResponse { Results = new List<SeatManagementResult>() }, 200));

        /// <summary>
        /// The entitlement licence update fails with status 403 and the text "refused".
        /// </summary>
        public Task<ResultWithCode<string>> UpdateEntitlementLicenseFile() => Task.FromResult(Result.Fail<string>(403, "refused"));

        /// <summary>
        /// Calls these tests do not need throw NotSupportedException, so an unexpected call fails
        /// the test.
        /// </summary>
        public Task<ResultWithCode<GetSeatsResponse>> GetSeats(GetSeatsRequest request) => throw new NotSupportedException();

        public Result<Stream> GenerateAlf(string unityVersion = "2017.2.0") => throw new NotSupportedException();

        public Task<ResultWithCode<string>> ActivateUlfLicense(string serial = null, string unityVersion = "2017.2.0") => Task.FromResult(Result.Ok("activated", 200));

        public Task<ResultWithCode<string>> UpdateUlfLicense() => Task.FromResult(Result.Ok("updated", 200));

        public Task<ResultWithCode<string>> ReturnUlfLicense() => throw new NotSupportedException();

        public Task<ResultWithCode> ValidateSerialNumber(string serial, string unityVersion = "2017.2.0") => throw new NotSupportedException();
    }
}
