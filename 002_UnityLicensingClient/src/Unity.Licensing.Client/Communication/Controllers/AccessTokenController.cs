/*
 * Handles an IPC access-token message by storing or clearing the token in two places: the token
 * cache under the key "GenesisAccessToken" and the static TokenInfo on HeaderHttpHandler. An empty
 * value counts as logout and clears both. A non-empty value is cached with a remaining lifetime in
 * seconds, derived from the request's Unix-seconds expiration. Both paths answer 200.
 */
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Genesis;
using Unity.Licensing.Genesis.Authentication;
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client.Communication.Controllers
{
    internal class AccessTokenController : Controller<AccessTokenRequest>
    {
        private readonly TokenCacheManager m_TokenCacheManager;
        private readonly ILogger<AccessTokenController> m_Logger;
        /// <summary>
        /// 356 days in seconds (30,758,400), used for the cached lifetime when the request carries
        /// no positive expiration.
        /// </summary>
        private readonly int k_AccessTokenDefaultExpirationSeconds = (int)TimeSpan.FromDays(356).TotalSeconds;

        public AccessTokenController(ILogger<AccessTokenController> logger, TokenCacheManager tokenCacheManager)
        {
            m_TokenCacheManager = tokenCacheManager;
            m_Logger = logger;
        }

        public override Response HandleRequest(AccessTokenRequest request)
        {
            if (string.IsNullOrEmpty(request.Value))
            {
                m_Logger.LogInformation("Access token is empty, user logged out");
                m_TokenCacheManager.RemoveToken("GenesisAccessToken");
                HeaderHttpHandler.TokenInfo = (string.Empty, DateTime.UnixEpoch);
                return new AccessTokenResponse { ResponseCode = 200 };
            }

            var token = new AuthenticationToken
            {
                AccessToken = request.Value,
                ExpiresIn = CalculateAccessTokenExpirationSecondsFromNow(request.Expiration)
            };

            m_Logger.LogInformation("Got access token (expires in {token.ExpiresIn} seconds)", token.ExpiresIn);

            m_TokenCacheManager.AddOrUpdateToken("GenesisAccessToken", token);
            // The header copy keeps the absolute expiry instant, while the cache keeps the
            // remaining seconds.
            HeaderHttpHandler.TokenInfo = (request.Value, DateTime.UnixEpoch.AddSeconds(request.Expiration));

            return new AccessTokenResponse { ResponseCode = 200 };
        }

        private int CalculateAccessTokenExpirationSecondsFromNow(double expiration)
        {
            if (expiration <= 0)
            {
                return k_AccessTokenDefaultExpirationSeconds;
            }

            // Expiration is read as Unix seconds. For example, now plus 3600 gives about 3600
            // after truncation to int, and an instant already past gives a negative count.
            var expirationDate = DateTime.UnixEpoch.AddSeconds(expiration);
            return (int)(expirationDate - DateTime.UtcNow).TotalSeconds;
        }
    }
}
