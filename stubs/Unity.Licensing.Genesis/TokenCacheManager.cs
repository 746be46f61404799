// Stand-in for Unity.Licensing.Genesis (client of the Genesis cloud sign-in and licence service, not served): only the members the client uses.
using System.Collections.Concurrent;
using Unity.Licensing.Genesis.Authentication;

namespace Unity.Licensing.Genesis
{
    /// <summary>
    /// Keeps access tokens in memory for the life of the process.
    /// </summary>
    public class TokenCacheManager
    {
        private readonly ConcurrentDictionary<string, AuthenticationToken> m_Tokens = new ConcurrentDictionary<string, AuthenticationToken>();

        public void AddOrUpdateToken(string key, AuthenticationToken token)
        {
            m_Tokens[key] = token;
        }

        public void RemoveToken(string key)
        {
            m_Tokens.TryRemove(key, out _);
        }

        internal bool TryGetToken(string key, out AuthenticationToken token)
        {
            return m_Tokens.TryGetValue(key, out token);
        }
    }
}
