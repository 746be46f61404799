// Stand-in for Unity.Licensing.Genesis (client of the Genesis cloud sign-in and licence service, not served): only the members the client uses.
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Unity.Licensing.Genesis.Authentication;
using Unity.Licensing.Genesis.Models;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Genesis
{
    /// <summary>
    /// Sends each Genesis call as a plain JSON (or XML licence) HTTP request to the base URL configured
    /// under <c>genesisBaseUrl</c>, with the user's bearer token. A non-success answer becomes a failed
    /// result with the HTTP status code and the problem detail.
    /// </summary>
    public class GenesisClient : IGenesisClient
    {
        internal const string k_BaseUrlConfigKey = "genesisBaseUrl";
        private const int k_ServiceUnavailableCode = 503;
        private const int k_UnauthorizedCode = 401;

        private static readonly JsonSerializerSettings s_JsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() },
            NullValueHandling = NullValueHandling.Ignore,
        };

        private readonly HttpClient m_HttpClient;
        private readonly IConfiguration m_Configuration;
        private readonly Func<Task<Result<AuthenticationToken>>> m_GetToken;

        /// <param name="getToken">Gives the bearer token of each call; null sends the call without one.</param>
        internal GenesisClient(HttpClient httpClient, IConfiguration configuration, Func<Task<Result<AuthenticationToken>>> getToken)
        {
            m_HttpClient = httpClient;
            m_Configuration = configuration;
            m_GetToken = getToken;
        }

        public async Task<Result<UserInfo>> GetUserInfo()
        {
            return await Send<UserInfo>(HttpMethod.Get, "v1/users/me", null, ReadJson<UserInfo>);
        }

        public async Task<Result<UserIRSOptStatus>> GetIrsOptOutStatus(string userId)
        {
            return await Send<UserIRSOptStatus>(HttpMethod.Get, $"v1/users/{Uri.EscapeDataString(userId ?? string.Empty)}/irs-opt-out-status", null, ReadJson<UserIRSOptStatus>);
        }

        public Task<ResultWithCode<ActivationManagementResponse>> UpdateActivations(ActivationManagementRequest request)
        {
            return Send<ActivationManagementResponse>(HttpMethod.Post, "v1/activations", Json(request), ReadJson<ActivationManagementResponse>);
        }

        public Task<ResultWithCode<Stream>> UpdateLicenses(UpdateLicenseRequest request)
        {
            return Send<Stream>(HttpMethod.Post, "v1/licenses/update", Json(request), ReadStream);
        }

        public Task<ResultWithCode<GetSeatsResponse>> GetSeats(GetSeatsRequest request)
        {
            return Send<GetSeatsResponse>(HttpMethod.Post, "v1/seats", Json(request), ReadJson<GetSeatsResponse>);
        }

        public Task<ResultWithCode<LicenseResponse>> SendLicenseData(Stream license, LicenseCommand command, string txId)
        {
            return Send<LicenseResponse>(HttpMethod.Post, $"v1/ulf/{CommandPath(command)}/{Uri.EscapeDataString(txId)}", Xml(license), ReadJson<LicenseResponse>);
        }

        public Task<ResultWithCode<UlfLicenseTransactionResponse>> BeginUlfLicenseTransaction(UlfLicenseTransactionRequest request, string txId)
        {
            return Send<UlfLicenseTransactionResponse>(HttpMethod.Post, $"v1/ulf/transactions/{Uri.EscapeDataString(txId)}", Json(request), ReadJson<UlfLicenseTransactionResponse>);
        }

        public Task<ResultWithCode<Stream>> GetUlfLicense(Stream license, LicenseCommand command, string txId, string rxId)
        {
            return Send<Stream>(HttpMethod.Post, $"v1/ulf/{CommandPath(command)}/{Uri.EscapeDataString(txId)}/{Uri.EscapeDataString(rxId)}", Xml(license), ReadStream);
        }

        internal Task<ResultWithCode<AuthenticationToken>> RequestToken(string user, string password)
        {
            return Send<AuthenticationToken>(HttpMethod.Post, "v1/oauth2/token", Json(new { username = user, password }), ReadJson<AuthenticationToken>);
        }

        private async Task<ResultWithCode<T>> Send<T>(HttpMethod method, string path, HttpContent content, Func<HttpContent, Task<T>> read)
        {
            var baseUrl = m_Configuration[k_BaseUrlConfigKey];
            if (string.IsNullOrWhiteSpace(baseUrl) || !Uri.TryCreate(baseUrl.TrimEnd('/') + "/", UriKind.Absolute, out var baseUri))
            {
                return Result.Fail<T>(k_ServiceUnavailableCode, $"Genesis service is not configured: no valid \"{k_BaseUrlConfigKey}\" in the services configuration.");
            }

            using var request = new HttpRequestMessage(method, new Uri(baseUri, path)) { Content = content };
            if (m_GetToken != null)
            {
                var token = await m_GetToken();
                if (!token.Success)
                {
                    return Result.Fail<T>(token is ResultWithCode<AuthenticationToken> withCode ? withCode.Code : k_UnauthorizedCode, token.Error);
                }

                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Value.AccessToken);
            }

            try
            {
                using var response = await m_HttpClient.SendAsync(request).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    return Result.Fail<T>((int)response.StatusCode, await ReadProblem(response));
                }

                return Result.Ok(await read(response.Content), (int)response.StatusCode);
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
                return Result.Fail<T>(k_ServiceUnavailableCode, $"Genesis service could not be reached ({request.RequestUri}): {e.Message}");
            }
        }

        private static async Task<string> ReadProblem(HttpResponseMessage response)
        {
            var body = await response.Content.ReadAsStringAsync();
            try
            {
                var problem = JsonConvert.DeserializeObject<ProblemDetails>(body);
                if (!string.IsNullOrEmpty(problem?.Detail))
                {
                    return problem.Detail;
                }
            }
            catch (JsonException)
            {
                // not a problem+json body: the text itself is the detail
            }

            return string.IsNullOrWhiteSpace(body) ? response.ReasonPhrase : body;
        }

        private static async Task<T> ReadJson<T>(HttpContent content)
        {
            return JsonConvert.DeserializeObject<T>(await content.ReadAsStringAsync(), s_JsonSettings);
        }

        private static async Task<Stream> ReadStream(HttpContent content)
        {
            var stream = new MemoryStream();
            await content.CopyToAsync(stream);
            stream.Position = 0;
            return stream;
        }

        private static HttpContent Json(object value)
        {
            return new StringContent(JsonConvert.SerializeObject(value, s_JsonSettings), Encoding.UTF8, "application/json");
        }

        private static HttpContent Xml(Stream license)
        {
            // The caller may hand over a stream it has just copied from; the whole licence is sent,
            // and the stream stays the caller's (a StreamContent would dispose it with the request).
            if (license.CanSeek)
            {
                license.Position = 0;
            }

            var buffer = new MemoryStream();
            license.CopyTo(buffer);
            var content = new ByteArrayContent(buffer.ToArray());
            content.Headers.ContentType = new MediaTypeHeaderValue("application/xml");
            return content;
        }

        private static string CommandPath(LicenseCommand command)
        {
            return command.ToString("G").ToLowerInvariant();
        }
    }
}
