// Stand-in for Unity.Licensing.Genesis (client of the Genesis cloud sign-in and licence service, not served): only the members the client uses.
using System.Collections.Concurrent;
using Unity.Licensing.Genesis.Authentication;

namespace Unity.Licensing.Genesis
{
    /// <summary>
    /// Keeps access tokens in memory, each until its <see cref="AuthenticationToken.ExpiresIn"/> seconds from when it was added have passed.
    /// </summary>
    public class TokenCacheManager
    {
        private readonly ConcurrentDictionary<string, (AuthenticationToken Token, DateTime Expiry)> m_Tokens = new ConcurrentDictionary<string, (AuthenticationToken, DateTime)>();

        public void AddOrUpdateToken(string key, AuthenticationToken token)
        {
            m_Tokens[key] = (token, DateTime.UtcNow.AddSeconds(token.ExpiresIn));
        }

        public void RemoveToken(string key)
        {
            m_Tokens.TryRemove(key, out _);
        }

        internal bool TryGetToken(string key, out AuthenticationToken token)
        {
            token = null;
            if (!m_Tokens.TryGetValue(key, out var entry))
            {
                return false;
            }

            if (entry.Expiry <= DateTime.UtcNow)
            {
                m_Tokens.TryRemove(new KeyValuePair<string, (AuthenticationToken, DateTime)>(key, entry));
                return false;
            }

            token = entry.Token;
            return true;
        }
    }
}
