// Stand-in for Unity.Licensing.Genesis.Authentication (sign-in part of the Genesis cloud client, not served): only the members the client uses.
using System.Threading.Tasks;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Genesis.Authentication
{
    public interface IAuthenticationTokenProvider
    {
        Task<Result<AuthenticationToken>> GetAuthToken();
    }
}
