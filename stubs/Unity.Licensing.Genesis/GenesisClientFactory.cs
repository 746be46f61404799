// Stand-in for Unity.Licensing.Genesis (client of the Genesis cloud sign-in and licence service, not served): only the members the client uses.
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Unity.Licensing.Genesis.Authentication;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Genesis
{
    /// <summary>
    /// Makes Genesis clients that sign their calls with a given token, a login or the cached token.
    /// All of them share one HttpClient from the "GenesisClient" configuration, built once, so the
    /// (singleton) handlers the caller adds are chained only once.
    /// </summary>
    internal class GenesisClientFactory : IGenesisClientFactory, IAuthProviderFactory
    {
        internal const string k_TokenCacheKey = "GenesisAccessToken";

        private readonly Lazy<HttpClient> m_HttpClient;
        private readonly IConfiguration m_Configuration;
        private readonly TokenCacheManager m_TokenCacheManager;

        public GenesisClientFactory(IHttpClientFactory httpClientFactory, IConfiguration configuration, TokenCacheManager tokenCacheManager)
        {
            m_HttpClient = new Lazy<HttpClient>(() => httpClientFactory.CreateClient(GenesisServiceCollectionExtensions.k_HttpClientName));
            m_Configuration = configuration;
            m_TokenCacheManager = tokenCacheManager;
        }

        public IGenesisClient CreateFromToken(string accessToken)
        {
            var token = new AuthenticationToken { AccessToken = accessToken };
            return new GenesisClient(m_HttpClient.Value, m_Configuration, () => Task.FromResult<Result<AuthenticationToken>>(Result.Ok(token)));
        }

        public IGenesisClient CreateFromLogin(string user, string pass)
        {
            return new GenesisClient(m_HttpClient.Value, m_Configuration, ((IAuthProviderFactory)this).CreateFromLogin(user, pass).GetAuthToken);
        }

        public IGenesisClient CreateFromTokenCache()
        {
            return new GenesisClient(m_HttpClient.Value, m_Configuration, () => Task.FromResult(
                m_TokenCacheManager.TryGetToken(k_TokenCacheKey, out var token)
                    ? (Result<AuthenticationToken>)Result.Ok(token)
                    : Result.Fail<AuthenticationToken>("No access token: the user is not signed in (Unity Hub) and none was given.")));
        }

        IAuthenticationTokenProvider IAuthProviderFactory.CreateFromLogin(string user, string pass)
        {
            return new LoginTokenProvider(new GenesisClient(m_HttpClient.Value, m_Configuration, null), user, pass);
        }
    }
}
