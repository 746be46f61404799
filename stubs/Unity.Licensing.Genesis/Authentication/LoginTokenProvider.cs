// Stand-in for Unity.Licensing.Genesis.Authentication (sign-in part of the Genesis cloud client, not served): only the members the client uses.
using System.Threading.Tasks;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Genesis.Authentication
{
    /// <summary>
    /// Gets a token for a user name and password from the Genesis token endpoint, once.
    /// </summary>
    internal class LoginTokenProvider : IAuthenticationTokenProvider
    {
        private readonly GenesisClient m_Client;
        private readonly string m_User;
        private readonly string m_Password;
        private Result<AuthenticationToken> m_Token;

        public LoginTokenProvider(GenesisClient client, string user, string password)
        {
            m_Client = client;
            m_User = user;
            m_Password = password;
        }

        public async Task<Result<AuthenticationToken>> GetAuthToken()
        {
            if (m_Token is { Success: true })
            {
                return m_Token;
            }

            m_Token = await m_Client.RequestToken(m_User, m_Password);
            return m_Token;
        }
    }
}
